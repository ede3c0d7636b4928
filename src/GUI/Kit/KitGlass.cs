using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// Frosted glass behind panels: one shared backdrop, shown to every panel that asks.
    /// A command buffer on the on-screen camera with the highest depth copies the finished frame,
    /// halves it down a chain of render textures and blends it back up; the result is the backdrop
    /// that panel images sample.
    /// </summary>
    internal static class KitGlass
    {
        /// <summary>The resting frost, 0 to 1: the drag override when set, else the configured value.</summary>
        internal static float Strength
        {
            // NaN marks "no override"; it has to be tested with IsNaN because NaN never compares
            // equal, even to itself.
            get { return !float.IsNaN(StrengthDrag) ? StrengthDrag : Plugin.Config.PanelGlass; }
        }

        /// <summary>A strength override used while dragging, or NaN when none.</summary>
        public static float StrengthDrag = float.NaN;

        private static readonly List<RenderTexture> _chain = new List<RenderTexture>();
        /// <summary>
        /// Reused buffer for GetAllCameras; LastCamera grows it when the scene has more cameras
        /// than it holds.
        /// </summary>
        private static Camera[] _cams = new Camera[16];
        private static int _shown;
        private static KitGlassDriver _driver;

        private static Camera _cam;
        private static CommandBuffer _cb;
        private static int _levels;
        private static int _w, _h;
        /// <summary>
        /// -1 means no scene has been logged yet.
        /// </summary>
        private static int _probedScene = -1;

        private static readonly int CopyId = Shader.PropertyToID("_StitchworkGlassCopy");
        private static Texture2D _grain;

        /// <summary>The blurred backdrop; null when glass is off.</summary>
        internal static RenderTexture Backdrop { get; private set; }

        /// <summary>A tiling noise texture, made on first use.</summary>
        internal static Texture2D Grain
        {
            get { return _grain != null ? _grain : (_grain = MakeGrain()); }
        }

        /// <summary>Whether render textures on this platform start at the top, so the first copy must be turned upright.</summary>
        private static bool Flips
        {
            get { return SystemInfo.graphicsUVStartsAtTop; }
        }

        /// <summary>Tells the backdrop whether anyone is showing it. Counted, so nested panels are fine.</summary>
        internal static void PanelShown(bool on)
        {
            // Clamped at zero so an unmatched hide cannot leave the count negative and swallow the
            // next show.
            _shown = Mathf.Max(0, _shown + (on ? 1 : -1));

            // The driver is created on the first call, show or hide, and lives on the root canvas
            // from then on.
            if (_driver == null) _driver = FabricUI.RootCanvas.gameObject.AddComponent<KitGlassDriver>();
        }

        /// <summary>Called once a frame from the driver's <c>LateUpdate</c>.</summary>
        internal static void Tick()
        {
            float frost = Strength;
            // With no frost or no panel showing, the camera search is skipped and everything is
            // torn down.
            Camera last = frost > 0f && _shown > 0 ? LastCamera() : null;

            if (last == null)
            {
                Detach();
                return;
            }

            // One level per quarter of frost. For example, 0.5 gives 3 levels, 0.1 rounds to 1 and
            // is raised to 2, and 1 or more gives 5.
            int levels = Mathf.Clamp(Mathf.RoundToInt(1f + frost * 4f), 2, 5);

            // The chain is sized from the screen and hooked to one camera, so a change in camera,
            // level count or screen size rebuilds it.
            if (_cb == null || last != _cam || levels != _levels ||
                Screen.width != _w || Screen.height != _h)
                Attach(last, levels);

            Probe(last);
        }

        private static void Attach(Camera cam, int levels)
        {
            // Clears the old buffer and textures first, so a rebuild neither leaks them nor hooks
            // two buffers onto a camera.
            Detach();
            _cam = cam;
            _levels = levels;
            _w = Screen.width;
            _h = Screen.height;

            int w = _w, h = _h;
            for (int i = 0; i < levels; i++)
            {
                // Even level 0 is already half size. With 3 levels, 1920x1080 gives 960x540,
                // 480x270 and 240x135. Max(1) keeps tiny screens from asking for a zero-size
                // texture.
                w = Mathf.Max(1, w / 2);
                h = Mathf.Max(1, h / 2);

                var rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32)
                         {
                             name = "Stitchwork glass " + i,
                             filterMode = FilterMode.Bilinear,
                             wrapMode = TextureWrapMode.Clamp,
                             hideFlags = HideFlags.HideAndDontSave
                         };
                rt.Create();
                _chain.Add(rt);
            }

            _cb = new CommandBuffer { name = "Stitchwork panel glass" };
            // -1 sizes the temporary copy to the camera's pixel size.
            _cb.GetTemporaryRT(CopyId, -1, -1, 0, FilterMode.Bilinear);
            _cb.Blit(BuiltinRenderTextureType.CameraTarget, CopyId);

            // Level 0 turns the copy upright where the platform needs it, so the levels below never do.
            if (Flips)
                _cb.Blit(CopyId, _chain[0], new Vector2(1f, -1f), new Vector2(0f, 1f));
            else
                _cb.Blit(CopyId, _chain[0]);
            // Freed as soon as level 0 holds the copy.
            _cb.ReleaseTemporaryRT(CopyId);

            // Halve down the chain...
            for (int i = 1; i < levels; i++)
                _cb.Blit(_chain[i - 1], _chain[i]);

            // ...and blend back up into level 0.
            for (int i = levels - 1; i > 0; i--)
                _cb.Blit(_chain[i], _chain[i - 1]);

            // AfterEverything lets the copy include all this camera drew. Detach removes the
            // buffer from the same event.
            _cam.AddCommandBuffer(CameraEvent.AfterEverything, _cb);
            // Level 0 is where the upward blend ends, so it holds the finished blur.
            Backdrop = _chain[0];
        }

        private static void Detach()
        {
            if (_cb == null) return;

            // The camera may already be destroyed; the buffer and textures are released either
            // way.
            if (_cam != null) _cam.RemoveCommandBuffer(CameraEvent.AfterEverything, _cb);
            _cb.Release();
            _cb = null;
            _cam = null;
            Backdrop = null;

            // The textures are HideAndDontSave, so they are only freed by this explicit release
            // and destroy.
            foreach (RenderTexture rt in _chain)
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }

            _chain.Clear();
        }

        private static Camera LastCamera()
        {
            // Doubling leaves room for a few more cameras before the next reallocation;
            // GetAllCameras fills no more than the array holds.
            if (_cams.Length < Camera.allCamerasCount) _cams = new Camera[Camera.allCamerasCount * 2];

            int n = Camera.GetAllCameras(_cams);
            Camera last = null;

            for (int i = 0; i < n; i++)
            {
                Camera c = _cams[i];
                // Cameras rendering into a texture are skipped, so only on-screen output is
                // copied. On equal depth, the first one found is kept.
                if (c == null || c.targetTexture != null) continue;

                if (last == null || c.depth > last.depth) last = c;
            }

            return last;
        }

        /// <summary>
        /// Once per scene, logs the camera the backdrop is copied after, all cameras and the other
        /// overlay canvases. Nothing is rendered or changed here.
        /// </summary>
        private static void Probe(Camera last)
        {
            Scene scene = SceneManager.GetActiveScene();
            if (scene.handle == _probedScene) return;
            _probedScene = scene.handle;

            var cams = new StringBuilder();
            // Reuses the buffer LastCamera sized this same frame.
            int n = Camera.GetAllCameras(_cams);
            for (int i = 0; i < n; i++)
            {
                Camera c = _cams[i];
                if (c != null)
                    cams.Append(" '" + c.name + "' depth " + c.depth + (c.targetTexture != null ? " to a texture" : "") + ";");
            }

            var overlays = new StringBuilder();
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (canvas != null && canvas.isRootCanvas && canvas.renderMode == RenderMode.ScreenSpaceOverlay &&
                    canvas != FabricUI.RootCanvas)
                    overlays.Append(" '" + canvas.name + "' order " + canvas.sortingOrder + ";");

            Plugin.Logger.LogInfo(
                "[Glass] '" + scene.name + "': copies the frame after '" + last.name + "' (depth " + last.depth + ", " +
                last.pixelWidth + "x" + last.pixelHeight + " at " + last.pixelRect.x.ToString("F0") + "," + last.pixelRect.y.ToString("F0") +
                ", HDR " + last.allowHDR + ", MSAA " + last.allowMSAA + "; screen " + Screen.width + "x" + Screen.height + "; " +
                SystemInfo.graphicsDeviceType + ", turned upright: " + Flips + "). Cameras:" + cams +
                " Overlay canvases besides ours:" + (overlays.Length > 0 ? overlays.ToString() : " none"));
        }

        /// <summary>A 64x64 tiling grey noise texture from a fixed seed.</summary>
        private static Texture2D MakeGrain()
        {
            // Point filtering keeps the grain crisp, and Repeat lets it tile.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                      {
                          name = "Stitchwork glass grain",
                          filterMode = FilterMode.Point,
                          wrapMode = TextureWrapMode.Repeat,
                          hideFlags = HideFlags.HideAndDontSave
                      };

            var pixels = new Color32[64 * 64];
            // A fixed seed gives the same grain on every run.
            var rng = new System.Random(1503);
            for (int i = 0; i < pixels.Length; i++)
            {
                byte v = (byte)rng.Next(256);
                pixels[i] = new Color32(v, v, v, 255);
            }

            tex.SetPixels32(pixels);
            // No mipmaps, and the CPU-side copy is dropped once uploaded.
            tex.Apply(false, true);
            return tex;
        }
    }

    /// <summary>Advances the backdrop capture once a frame.</summary>
    internal sealed class KitGlassDriver : MonoBehaviour
    {
        private void LateUpdate()
        {
            // Runs after every Update, so a strength change made this frame takes effect this
            // frame.
            KitGlass.Tick();
        }
    }
}
