namespace Stitchwork.Handlers;
//
// Since: v0.9.1
// The hero is shown through the foreground. The world is rendered a second time without the
// foreground pieces in front of the hero, onto a texture the size of the screen; a mask
// reveals that texture around the hero and mixes it back into the view. Everywhere else the
// view shows the game as it renders it.
// A renderer counts as a foreground piece not by its name but by how it renders: it is
// between the hero and the camera, in the hero's sorting layer, with one of the scene's
// shaders, at full opacity.
//

using System.Collections.Generic;
using System.Diagnostics;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// Renders the world over the foreground, where the hero and the things around it render;
/// everything else keeps its place.
/// </summary>
internal static class ForegroundWindow
{
    private enum Mode
    {
        Off,      // off
        Window,   // the crop, in the world's order
        Debug     // the whole render over it, for reading the verdict on each piece
    }

    /// <summary>Whether to use the debug mix instead of the window.</summary>
    private static bool _debug;

    /// <summary>Window over the screen: the hero's viewport position (xy), radius and feather (zw).</summary>
    private static readonly int WindowId = Shader.PropertyToID("_Window");
    
    /// <summary>What the mask needs of each render: the screen's size in pixels and the strength.</summary>
    private static readonly int ScreenId = Shader.PropertyToID("_Screen");
    private static readonly int FrameId = Shader.PropertyToID("_SwFrame");

    /// <summary>The shaders a foreground piece may use.</summary>
    private static readonly HashSet<string> SceneShaders = new()
    {
        "Sprites/Lit",
        "Sprites/Default",
        "Sprites/Cherry-Default",
        "Sprites/Diffuse",
        "Hollow Knight/Grass-Diffuse",
        "Hollow Knight/Grass-Default",
        "Custom/ScrollTexture"
    };

    // Step 1: Bookkeeping

    private static Mode _mode;
    private static Camera _main;
    private static Camera _behind;
    private static ForegroundWindowHook _hook;

    /// <summary>The foreground pieces found by the last scan.</summary>
    private static readonly List<Renderer> _pieces = [];

    /// <summary>Scanned again when the scene changes, or once a second.</summary>
    private static int _scanScene = -1;
    private static RenderTexture _rt;
    private static RenderTextureFormat _rtFormat;

    /// <summary>What was forced off this render, so the state is exactly what it was.</summary>
    private static readonly List<Renderer> _hidden = [];
    private static CommandBuffer _mix;        // What goes onto the camera, rebuilt with the state
    private static Material _mat;
    private static bool _noShader;            // warned once if the shader is not in the assetbundle
    private static float _nextScan;
    private static readonly MaterialPropertyBlock _block = new();

    // Step 2: Runtime

    /// <summary>
    /// Follows the settings and the scene each frame: turns it on, picks the camera again
    /// when the view is replaced, and scans again when the scene changes.
    /// </summary>
    internal static void Tick()
    {
        // Debug wins over the setting; the mode is Off only when both are off.
        Mode want = _debug ? Mode.Debug : Plugin.Config.SeeThroughForeground ? Mode.Window : Mode.Off;
        if (want != _mode)
        {
            SetMode(want);
        }
        if (_mode == Mode.Off)
        {
            return;
        }

        Camera cam = Camera.main;
        if (cam != _main)
        {
            Attach(cam);
        }

        int scene = SceneManager.GetActiveScene().handle;
        if (scene != _scanScene || Time.unscaledTime >= _nextScan)
        {
            Scan(scene);
        }
    }

    private static void SetMode(Mode want)
    {
        // The material and the command buffer are made once and kept through Off; Shutdown leaves
        // them alone.
        if (want != Mode.Off && _mat == null)
        {
            if (TexUtil.ForegroundWindowShader == null)
            {
                if (!_noShader)
                {
                    Plugin.Logger.LogWarning(
                      "[ForegroundWindow] ForegroundWindow.shader is not in the loaded "
                      + "assetbundle or not supported here: see-through foreground is off.");
                }

                _noShader = true;
                // _mode is left unchanged, so Tick calls this again every frame. The warning is
                // still logged only once.
                return;
            }

            _mat = new Material(TexUtil.ForegroundWindowShader) { hideFlags = HideFlags.HideAndDontSave };
            _mix = new CommandBuffer { name = "Stitchwork see-through foreground" };
        }

        _mode = want;
        if (_mode == Mode.Off)
        {
            Shutdown();
        }
        else
        {
            BuildMix();
            // No scene handle is -1, so the next Tick scans again at once.
            _scanScene = -1;
        }

        StitchworkConfig c = Plugin.Config;
        Plugin.Logger.LogInfo($"[ForegroundWindow] {_mode}: cut {c.SeeThroughCut}, "
          + $"radius {c.SeeThroughRadius}, feather {c.SeeThroughFeather}, "
          + $"strength {c.SeeThroughStrength}");
    }

    /// <summary>Scanned once a second too, so a piece that moves in front of the hero is found.</summary>
    private static void Scan(int scene)
    {
        // True after a scene change or a mode change, which are the only scans that log.
        bool first = scene != _scanScene;
        _scanScene = scene;
        _nextScan = Time.unscaledTime + 1f;
        _pieces.Clear();

        HeroController hero = GameBridge.Hero;
        Renderer me = hero != null ? hero.GetComponent<Renderer>() : null;
        // With no hero, _pieces stays empty until the next scan, and nothing is hidden.
        if (me == null)
        {
            return;
        }

        Stopwatch stopwatch = Stopwatch.StartNew();
        // A negative cut counts as 0. With the hero at z 0 and a cut of 2, cutZ is -2, and only
        // renderers with z below -2 can count. A renderer level with the hero never counts.
        float cutZ = hero.transform.position.z - Mathf.Max(0f, Plugin.Config.SeeThroughCut);
        int layer = me.sortingLayerID;
        foreach (SpriteRenderer r in Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None))
        {
            if (Verdict(r, cutZ, layer) == null)
            {
                _pieces.Add(r);
            }
        }
        foreach (MeshRenderer r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            if (Verdict(r, cutZ, layer) == null)
            {
                _pieces.Add(r);
            }
        }

        if (first)
        {
            Plugin.Logger.LogInfo($"[ForegroundWindow] {SceneManager.GetActiveScene().name}: {_pieces.Count} "
              + $"foreground piece(s), scan {stopwatch.Elapsed.TotalMilliseconds:F1} ms");
        }
    }

    // Step 3: Detection

    /// <summary>
    /// Null when a renderer is a foreground piece; otherwise the reason it is not.
    /// </summary>
    internal static string Verdict(Renderer r, float cutZ, int layer)
    {
        // Only sprite and mesh renderers can be pieces. Any other type is turned away by its type
        // name.
        if (r is not (SpriteRenderer or MeshRenderer))
        {
            return r.GetType().Name;
        }
        if (r.sortingLayerID != layer)
        {
            return $"layer {r.sortingLayerName}";
        }
        if (r.transform.position.z >= cutZ)
        {
            return "behind the cut";
        }

        Material m = r.sharedMaterial;
        if (m == null || m.shader == null)
        {
            return "no shader";
        }

        string shader = m.shader.name;
        // A shader outside the list still counts if "Grass" appears anywhere in its name, in any
        // case.
        if (!SceneShaders.Contains(shader)
            && shader.IndexOf("Grass", System.StringComparison.OrdinalIgnoreCase) < 0)
        {
            return $"shader {shader}";
        }

        float alpha = Tint(r).a;
        // A tint alpha of 0.98 already fails, so a piece that fades at all is left drawn.
        return alpha < 0.99f ? $"alpha {alpha:F2}" : null;
    }

    /// <summary>The color a renderer draws with: the sprite's, the property block's, or the material's.</summary>
    internal static Color Tint(Renderer r)
    {
        if (r is SpriteRenderer sprite)
        {
            return sprite.color;
        }
        // A color in the property block takes precedence over the material's color.
        if (r.HasPropertyBlock())
        {
            // _block is shared, so each call overwrites it.
            r.GetPropertyBlock(_block);
            if (_block.HasColor("_Color"))
            {
                return _block.GetColor("_Color");
            }
        }
        Material m = r.sharedMaterial;
        // With no _Color anywhere the tint is white, so the renderer counts as opaque.
        return m != null && m.HasProperty("_Color") ? m.color : Color.white;
    }

    // Step 4: Lifecycle

    /// <summary>The mix is put on the camera after the transparent renders.</summary>
    private static void Attach(Camera cam)
    {
        // Detaching first keeps the buffer from being added twice and drops the hook from the old
        // camera.
        Detach();
        if (cam == null)
        {
            return;
        }

        _main = cam;
        _main.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _mix);
        _hook = cam.gameObject.AddComponent<ForegroundWindowHook>();
        // The offscreen camera outlives camera changes; only Shutdown destroys it.
        if (_behind == null)
        {
            _behind = new GameObject("Stitchwork Foreground Window")
            {
                hideFlags = HideFlags.HideAndDontSave
            }.AddComponent<Camera>();
            _behind.enabled = false;
        }
    }

    /// <summary>
    /// Rebuilds the mix for the current mode and texture; it stays empty while there is
    /// no texture.
    /// </summary>
    private static void BuildMix()
    {
        // Cleared before adding, so passes never pile up across rebuilds.
        _mix.Clear();
        // SetMode builds before any texture exists, so the mix is empty until RenderBehind makes
        // the first texture.
        if (_rt == null)
        {
            return;
        }
        if (_mode == Mode.Debug)
        {
            // The camera's frame is copied aside first, then the debug pass draws the
            // render without the foreground over the camera's target.
            _mix.GetTemporaryRT(FrameId, -1, -1, 0);
            _mix.Blit(BuiltinRenderTextureType.CameraTarget, FrameId);
            // Pass 1 is the debug blend; pass 0 is the masked window.
            _mix.Blit(_rt, BuiltinRenderTextureType.CameraTarget, _mat, 1);
            _mix.ReleaseTemporaryRT(FrameId);
            return;
        }
        _mix.Blit(_rt, BuiltinRenderTextureType.CameraTarget, _mat, 0);
    }

    private static void Detach()
    {
        if (_main != null)
        {
            _main.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _mix);
        }
        if (_hook != null)
        {
            // Destroy takes effect at the end of the frame, so the old hook can still fire once.
            // RenderBehind ignores it because its camera is no longer _main.
            Object.Destroy(_hook);
        }
        _main = null;
        _hook = null;
    }

    private static void Shutdown()
    {
        Detach();
        _pieces.Clear();
        if (_rt != null)
        {
            _rt.Release();
            Object.Destroy(_rt);
            _rt = null;
        }
        if (_behind != null)
        {
            Object.Destroy(_behind.gameObject);
        }
        _behind = null;
    }

    // Step 5: Render

    /// <summary>
    /// Renders the view without the foreground pieces onto its own texture. Called once a
    /// frame, before the main view culls, so the mix that follows it finds a finished
    /// texture. Where the hero is, the mask shows this instead of the view.
    /// </summary>
    internal static void RenderBehind(Camera main)
    {
        if (_mode == Mode.Off || main != _main || _behind == null)
        {
            return;
        }

        HeroController hero = GameBridge.Hero;
        Renderer me = hero != null ? hero.GetComponent<Renderer>() : null;
        if (me == null)
        {
            _mat.SetVector(ScreenId, Vector4.zero); // no window
            return;
        }

        // The main view's matrix is brought up to date before it is copied.
        tk2dCamera tk2d = main.GetComponent<tk2dCamera>();
        if (tk2d != null)
        {
            tk2d.UpdateCameraMatrix();
        }
        // Follows the main view pixel for pixel, however the game resizes it.
        if (EnsureTarget(main))
        {
            // The mix holds a reference to the texture, so a new texture needs a new mix.
            BuildMix();
        }

        _behind.CopyFrom(main);

        // Disabled, so Unity does not render it on its own; it renders only in the call below.
        _behind.enabled = false;

        // No command buffers and no depth texture: it renders nothing but the scene.
        _behind.RemoveAllCommandBuffers();
        _behind.depthTextureMode = DepthTextureMode.None;
        // The main view may use only part of the screen, but the texture is exactly the main
        // view's pixel size, so the copy fills all of it.
        _behind.rect = new Rect(0f, 0f, 1f, 1f);
        _behind.targetTexture = _rt;

        _hidden.Clear();
        foreach (Renderer r in _pieces)
        {
            // Renderers that are already off are left out. That way the restore below never turns
            // on something the game hid itself.
            if (r != null && r.enabled && !r.forceRenderingOff)
            {
                r.forceRenderingOff = true;
                _hidden.Add(r);
            }
        }
        try
        {
            _behind.Render();
        }
        finally
        {
            // The restore runs even if Render throws, so pieces never stay hidden in the main
            // view.
            foreach (Renderer r in _hidden)
            {
                if (r != null)
                {
                    r.forceRenderingOff = false;
                }
            }
        }

        Vector3 viewport = main.WorldToViewportPoint(me.bounds.center);
        // The radius and feather are given for a view 1080 pixels high. A radius of 200 becomes
        // 400 pixels on a 2160-pixel view.
        float scale = main.pixelHeight / 1080f;
        StitchworkConfig c = Plugin.Config;
        _mat.SetVector(WindowId, new Vector4(
          viewport.x,
          viewport.y,
          c.SeeThroughRadius * scale,
          Mathf.Min(c.SeeThroughFeather, c.SeeThroughRadius) * scale));

        _mat.SetVector(ScreenId, new Vector4(
          main.pixelWidth,
          main.pixelHeight,
          Mathf.Clamp01(c.SeeThroughStrength),
          0f));
    }

    /// <summary>
    /// The texture has the size, the HDR setting and the anti-aliasing of the main view;
    /// it is redone when any of them changes.
    /// </summary>
    private static bool EnsureTarget(Camera main)
    {
        int w = main.pixelWidth;
        int h = main.pixelHeight;
        bool hdr = main.allowHDR;
        // QualitySettings reports no anti-aliasing as 0, but a render texture takes 1 for that.
        int aa = main.allowMSAA ? Mathf.Max(1, QualitySettings.antiAliasing) : 1;
        var format = hdr ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
        if (_rt != null && _rt.width == w && _rt.height == h
          && _rtFormat == format && _rt.antiAliasing == aa)
        {
            return false;
        }
        if (_rt != null)
        {
            // Release frees the GPU memory now; Destroy of the object happens later.
            _rt.Release();
            Object.Destroy(_rt);
        }
        // 24-bit depth, so the second render sorts like the main view.
        _rt = new RenderTexture(w, h, 24, format)
        {
            name = "Stitchwork Foreground Window",
            antiAliasing = aa,
            hideFlags = HideFlags.HideAndDontSave
        };
        _rt.Create();
        _rtFormat = format;
        Plugin.Logger.LogInfo($"[ForegroundWindow] the view without the foreground: {w}x{h} {format}, MSAA {aa}");
        return true;
    }
}

/// <summary>Has the view without the foreground rendered before the camera it sits on culls.</summary>
internal sealed class ForegroundWindowHook : MonoBehaviour
{
    private Camera _cam;

    private void Awake() => _cam = GetComponent<Camera>();
    private void OnPreCull() => ForegroundWindow.RenderBehind(_cam);
}
