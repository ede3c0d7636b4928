/*
 * Changes how much perspective depth the game camera shows by replacing its projection matrix
 * before culling and resetting it after rendering. A depth value in 0..1 is set through Edit or
 * grown and shrunk by held keys in PollKeys. It can also be multiplied by a factor taken from the
 * zoom. Both pre-cull hooks lead to SilksongApply, which records each changed camera in a shared
 * list that Restore and Tick empty as they reset projections. Value changes are logged once keys
 * or the plate are released.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Stitchwork.Util;

namespace Stitchwork.GUI
{
    /// <summary>
    /// The camera's depth, to move further or closer than game designed it.
    /// </summary>
    internal static class CameraDepth
    {
        internal const string Unit = "Camera depth";

        /// <summary>
        /// False when GameBridge.IsHK1 is set or PatchGuard has turned off the unit named by Unit;
        /// PollKeys reads keys only while this holds.
        /// </summary>
        internal static bool Available
            => !GameBridge.IsHK1 && !PatchGuard.IsOff(Unit);

        internal static float Value => _value;

        internal static bool FollowsZoom => _follow;

        // Below this value the camera stands face-on to the plate, for all practical purposes flat.
        private const float OrthoBelow = 0.01f;
        // Above this value the game's own picture is left as it is.
        private const float GamePicture = 0.9995f;
        /// <summary>
        /// Holding a key multiplies or divides the value by 2^1.6 per second, about a factor of 3.
        /// </summary>
        private const float OctavesPerSecond = 1.6f;
        private static bool _follow;
        private static float _value = 1f;
        private static bool _keyHeld;
        /// <summary>
        /// Last value written to the log; Note stays silent until the value has moved at least
        /// 0.0005 from it.
        /// </summary>
        private static float _noted = 1f;
        /// <summary>
        /// Cameras whose projection was replaced and not yet reset; Restore and Tick remove entries
        /// as they reset them.
        /// </summary>
        private static readonly System.Collections.Generic.List<Camera> _applied = new System.Collections.Generic.List<Camera>();

        // How much of the depth is being shown
        internal static float Shown
            => GameBridge.IsHK1?1f :SilksongShown();

        internal static void ApplyPatches(Harmony harmony)
        {
            if (GameBridge.IsHK1)
                return;

            var ctor = AccessTools.Method(typeof(tk2dCamera), "OnPreCull") ?? throw new MissingMethodException(nameof(tk2dCamera), "OnPreCull");
            // Postfix, so the matrix is set after tk2dCamera's own OnPreCull has run; a missing
            // method throws instead of leaving the hook absent.
            harmony.Patch(ctor, null, new HarmonyMethod(typeof(CameraDepth), nameof(AfterSceneCameraPreCull)));
            // Runs for each camera; SilksongApply then keeps only perspective cameras under the
            // tk2d camera.
            Camera.onPreCull += Apply;
            Camera.onPostRender += Restore;
        }

        /// <summary>
        /// Set the camera's depth value. It stays there until it is changed,
        /// or until the game restarts.
        /// </summary>
        internal static void Edit(float value)
        {
            // 1 is the game's own depth and 0 is flat; nothing is logged here.
            _value = Mathf.Clamp01(value);
        }

        // Called when the plate is released, to log the value once.
        internal static void Released()
        {
            Note("the plate");
        }

        private static void Note(string from)
        {
            if (Mathf.Abs(_value - _noted) < 0.0005f)
                return;
            _noted = _value;
            Plugin.Logger.LogInfo($"[CamDepth] Depth {_value:0.00} from {from}, for this session" + (_follow ? ", as a factor on the value that follows the zoom." : "."));
        }

        internal static void PollKeys()
        {
            if (GameBridge.IsHK1)
                return;
            int dir = 0;
            if (CameraTracker.InUse && Available && !SilksongGameMenuOpen())
            {
                var cfg = Plugin.Config;
                // +1 for the more key, -1 for the less key, 0 when both or neither are held.
                dir = (Input.GetKey(cfg.CameraDepthMoreKey) ? 1 : 0) - (Input.GetKey(cfg.CameraDepthLessKey) ? 1 : 0);
            }
            if (dir != 0)
            {
                _value = Step(_value, dir);
                _keyHeld = true;
            }
            else if (_keyHeld)
            {
                // _keyHeld gives one log entry when the keys are let go, not one per frame.
                _keyHeld = false;
                Note("the keys");
            }
        }

        private static float Step(float value, int dir)
        {
            // Multiplying cannot lift a value this small, so more jumps straight to 0.01 and less
            // drops to 0.
            if (value < OrthoBelow)
                return dir <= 0 ? 0f : OrthoBelow;

            // Unscaled time keeps the speed independent of Time.timeScale. Example: 0.5 held up
            // over a 0.1 s frame becomes 0.5 × 2^0.16 ≈ 0.56.
            value = Mathf.Min(1f, value * Mathf.Pow(2f, dir * OctavesPerSecond * Time.unscaledDeltaTime));

            return value < OrthoBelow ? 0f : value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SilksongGameMenuOpen()
        {
            var gm = GameBridge.GameManagerOrNull;
            if (gm != null && gm.isPaused)
                return true;
            var hero = GameBridge.Hero;
            if (hero == null)
                return false;
            var pd = hero.playerData;
            return pd != null && pd.isInventoryOpen;
        }

        internal static void ToggleFollow()
        {
            _follow = !_follow;
            Plugin.Logger.LogInfo(_follow
                ? "[CamDepth] The depth follows the zoom, for this session."
                : "[CamDepth] The depth is the value of the plate.");
        }

        /// <summary>
        /// Resets the projection of every camera that is still changed,
        /// once a frame.
        /// </summary>
        internal static void Tick()
        {
            if (_applied.Count == 0) 
                return;
            // Resets cameras that were changed but not removed by Restore after rendering.
            for (int i = _applied.Count - 1; i >= 0; i--)
            {
                if (_applied[i] != null) _applied[i].ResetProjectionMatrix();
            }
            _applied.Clear();
        }

        // With no tracked camera, or the depth at the game's own value without following the zoom,
        // there is nothing to change: leave it to the game.
        private static bool Idle => !CameraTracker.InUse || (!FollowsZoom && Value > GamePicture);


        private static void AfterSceneCameraPreCull(tk2dCamera __instance)
        {
            if (Idle || __instance == null)
                return;

            Apply(__instance.GetComponent<Camera>());
        }

        private static void Apply(Camera cam)
        {
            if (GameBridge.IsHK1 || Idle || cam == null)
                return;
            SilksongApply(cam);
        }

        private static void Restore(Camera cam)
        {
            // Only cameras changed here are reset; other cameras keep their projection.
            if (_applied.Count == 0 || !_applied.Remove(cam))
                return;
            if (cam != null)
                cam.ResetProjectionMatrix();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SilksongApply(Camera cam)
        {
            var hero = GameBridge.Hero;
            if (hero == null)
                return;
            var gameCameras = GameCameras.SilentInstance;
            if (gameCameras == null || gameCameras.tk2dCam == null)
                return;
            // Orthographic cameras already show no depth, and cameras outside the tk2d camera's
            // hierarchy are left alone.
            if (cam.orthographic || !cam.transform.IsChildOf(gameCameras.tk2dCam.transform))
                return;
            float s = Strength(gameCameras.tk2dCam);
            if (s > GamePicture)
                return; // Past our reach
            // The hero's z distance sets the plate whose framing stays fixed. Under 1 unit, the
            // camera is skipped.
            float dist = hero.transform.position.z - cam.transform.position.z;
            
            if (dist < 1f)
                return;
            cam.projectionMatrix = Projection(cam.fieldOfView, cam.aspect, cam.nearClipPlane, cam.farClipPlane, dist, s);
            // Both pre-cull hooks can run for one camera, and this check keeps it in the list
            // once.
            if (!_applied.Contains(cam))
            {
                _applied.Add(cam);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static float SilksongShown()
        {
            if (GameBridge.Hero == null)
                return 1f;
            var gameCameras = GameCameras.SilentInstance;
            return gameCameras != null && gameCameras.tk2dCam != null ? Strength(gameCameras.tk2dCam) : 1f;
        }

        /// <summary>
        /// How far the depth goes: the Value, times the depth that the zoom would give.
        /// </summary>
        private static float Strength(tk2dCamera tk)
        {
            // Example: following, with FollowStrength 0.43 and Value 0.8, gives about 0.34.
            float s = (FollowsZoom ? FollowStrength(tk) * Value : Value);
            if (s < OrthoBelow)
                return 0f;
            return Mathf.Min(1f, s);
        }

        /// <summary>
        /// 1 when the zoom is where game would put it, less when the zoom
        /// is further.
        /// </summary>
        private static float FollowStrength(tk2dCamera tk)
        {
            tk2dCamera root = tk.SettingsRoot;
            float fov = (root != null ? root : tk).CameraSettings.fieldOfView;
            // The floor on ZoomFactor and the 179.9° cap keep the tangent below finite.
            float zoomedFov = Mathf.Min(179.9f, fov / Mathf.Max(0.001f, tk.ZoomFactor));

            // A ZoomFactor of 1 or more, zoomed in or at the game's zoom, keeps full depth.
            if (zoomedFov <= fov)
                return 1f;

            const float deg2Rad = Mathf.Deg2Rad;
            // Example: fov 40° and ZoomFactor 0.5 give 80°, and tan 20° / tan 40° ≈ 0.364 / 0.839
            // ≈ 0.43.
            return Mathf.Tan(fov * 0.5f * deg2Rad) / Mathf.Tan(zoomedFov * 0.5f * deg2Rad);
        }
        private static Matrix4x4 Projection(float fov, float aspect, float near, float far, float dist, float s)
        {
            const float deg2Rad = Mathf.Deg2Rad;
            // Half the visible height at the hero's distance; both branches keep it, so the plate
            // is framed the same.
            float halfHeightAtPlate = dist * Mathf.Tan(fov * 0.5f * deg2Rad);
            if (s < OrthoBelow)
            {
                return Matrix4x4.Ortho(-halfHeightAtPlate * aspect, halfHeightAtPlate * aspect, -halfHeightAtPlate, halfHeightAtPlate, near, far);
            }
            // The eye moves back by pd and the angle narrows, so at dist/s the half height is
            // still halfHeightAtPlate. Near and far shift with it to clip the same world range.
            // Example: dist 20 and s 0.5 give pd 20, and 60° narrows to 2·atan(0.5·tan 30°) ≈ 32°.
            float pd = dist * (1f / s - 1f);
            return Matrix4x4.Perspective(
                2f * Mathf.Atan(s * Mathf.Tan(fov * 0.5f * deg2Rad)) * Mathf.Rad2Deg, aspect, near + pd, far + pd )
                * Matrix4x4.Translate(new Vector3(0f, 0f, -pd));
        }
    }
}
