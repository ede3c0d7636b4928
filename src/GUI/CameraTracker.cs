/*
 * Takes the game's camera target into free mode and drives it each LateUpdate. It either eases the
 * target toward a followed Transform or, once the view is held, snaps the camera controller to a
 * position that the eased pan keys move. Meanwhile key, slider, field and virtual inputs change
 * the tk2d zoom, and the far background's field of view is kept in step with it. Begin records the
 * game's mode and starts a use; Tick, through Silksong_Tick, does each frame's work; End clears
 * the shared static state and then restores the zoom, the scene bounds and the target's mode.
 * Speed edits wait in fields until a release writes them to the config, and on HK1 most paths
 * return early, leaving tracking.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Stitchwork.GUI.Kit;
using Stitchwork.Util;

namespace Stitchwork.GUI
{
    /// <summary>
    /// The game's camera, moved by hand. Two uses of it:
    ///
    ///  track  — the camera follows a clicked object.
    ///  pan    — camera control: the game's movement keys pan the camera, Left Control with Up/Down
    ///           zooms, the fast key speeds the pan up.
    ///
    /// Both leave the camera the way the game had it when the use ends: the target's mode, the
    /// scene bounds and the zoom are given back.
    /// </summary>
    internal static class CameraTracker
    {
        /// <summary>
        /// It is multiplied by PanFactor or FastSpeed and by Silksong_ViewScale: at pan speed 1 and
        /// zoom 2 on an orthographic lens the goal is 16 × 1 × 0.5 = 8 units a second.
        /// </summary>
        const float PanSpeed = 16f;            // units a second at normal zoom, times the pan speed
        const float PanEase = 0.07f;           // smoothing time toward the key's speed
        /// <summary>
        /// Silksong_ViewScale uses this as the lowest zoom it multiplies the half angle by, so a
        /// zoom near 0 does not drive the tangent toward 0.
        /// </summary>
        const float PanStop = 0.01f;
        /// <summary>
        /// A single press multiplies or divides the zoom by this, so 1 becomes 1.05 zooming in or
        /// about 0.952 zooming out.
        /// </summary>
        const float ZoomStep = 1.05f;          // one zoom step
        const float ZoomHoldDelay = 0.3f;      // seconds a zoom key is held before the zoom ramps
        /// <summary>
        /// Over one held second the zoom is multiplied by e^0.7, about 2.01, or divided by it when
        /// zooming out.
        /// </summary>
        const float ZoomHoldRate = 0.7f;       // the ramp's rate while the key is held
        /// <summary>
        /// The range for keys, field and slider; the slider's log scale spans 6 / 0.2 = 30.
        /// </summary>
        internal const float ZoomMin = 0.2f, ZoomMax = 6f;
        /// <summary>
        /// Zoomed uses this as its tolerance around 1, and the logarithms and divisions by the zoom
        /// use it as a floor that keeps them away from zero.
        /// </summary>
        const float ZoomAtNormal = 0.001f;
        /// <summary>
        /// The slider position of 1 is about 0.473, so slider values from about 0.443 to 0.503
        /// snap.
        /// </summary>
        const float SliderSnap = 0.03f;        // a slider value that near 1's position snaps to 1

        /// <summary>
        /// True from Begin until End; nearly every per-frame path checks it first.
        /// </summary>
        static bool _inUse;
        static CameraTarget _camTarget;
        /// <summary>
        /// End restores this mode; Tick overwrites it whenever the game sets a non-FREE mode during
        /// the use.
        /// </summary>
        static CameraTarget.TargetMode _gameMode;
        /// <summary>
        /// Null while the view is held or no use runs; Tick and FollowStopped end the use when a
        /// followed object compares equal to null, which Unity's overloaded == also reports for a
        /// destroyed object.
        /// </summary>
        static Transform _target;
        /// <summary>
        /// The same SmoothDamp velocity serves Tick's scaled-time easing and FollowStopped's
        /// unscaled easing; Track resets it.
        /// </summary>
        static Vector3 _vel;
        static string _label = "";

        static bool _control;                     // camera control on: pan with the game's movement keys
        static bool _hidden;                      // the interface is hidden
        /// <summary>
        /// Hold sets this; while it is true the controller is snapped to _pos every frame and
        /// tracking stops.
        /// </summary>
        static bool _held;                        // we are holding the camera in place
        static Vector2 _pos;                       // where we have asked CameraController to be
        static Vector2 _panVel, _panAcc;           // the eased speed (SmoothDamp's own velocity, kept)
        static bool _boundsOpen, _boundsBefore;    // whether we opened the scene bounds, and what they were
        static Stitchwork.Util.GameKeys.Movement _keys;
        /// <summary>
        /// Counts each successful start of camera control; read through ControlStarts.
        /// </summary>
        static int _controlStarts;
        /// <summary>
        /// Set at the first zoom change during a use, when _zoomBefore records the zoom to give
        /// back; End clears it.
        /// </summary>
        static bool _zoomOurs;
        static float _zoomBefore;
        static int _zoomDir;                      // the held zoom key direction, 0 when idle
        static float _zoomHeldFor;                // how long that key has been held
        static bool _zoomWait;                    // the zoom stopped at 1 until the key is let go
        static bool _sliderMoved;                 // the slider moved the zoom since it was released
        static int _virtualZoom;                  // a zoom direction asked for the next frame, 0 on none
        static float _nextRefusal;                // keeps the refusal from being said every frame
        static Behaviour _blur;                   // the far background pass
        static Action<float> _blurFov;            // its OnCameraFovChanged, bound once
        static bool _blurWarned;
        static float _panDrag;                    // the pan speed being edited, 0 when none
        static float _fastDrag;                   // the fast speed being edited, 0 when none

        public static bool InUse { get { return _inUse; } }
        public static bool Control { get { return _control; } }
        /// <summary>
        /// True only while control is on and the game is not paused; PollKeys' reset key needs it
        /// as well.
        /// </summary>
        public static bool BlocksKeyboard { get { return _control && !GamePaused; } }
        internal static bool InterfaceHidden { get { return _hidden; } }
        internal static bool WantsCursor { get { return _inUse && !_hidden; } }
        internal static Transform Target { get { return _target; } }

        /// <summary>The movement keys the pan reads. Null outside camera control.</summary>
        internal static Stitchwork.Util.GameKeys.Movement Keys { get { return _control ? _keys : null; } }

        internal static int ControlStarts { get { return _controlStarts; } }

        /// <summary>The zoom keys: the first Up and Down key of the game's movement keys. False, with
        /// cleared keys, on HK1 or when the game's keys cannot be read.</summary>
        internal static bool ZoomKeys(out KeyCode zoomIn, out KeyCode zoomOut)
        {
            // Both outs are cleared first, so every false return leaves them 0.
            KeyCode up = 0, down = 0;
            zoomIn = up; zoomOut = down;
            if (GameBridge.IsHK1) return false;
            // During control the keys captured at its start are used, so the zoom keys match what
            // the pan reads; otherwise the game's current bindings are read.
            Stitchwork.Util.GameKeys.Movement k = _control ? _keys : Stitchwork.Util.GameKeys.SilksongMovement();
            // A binding problem, or no Up or Down key, gives false with the outs still 0.
            if (k == null || k.Problem != null || k.Up.Count == 0 || k.Down.Count == 0) return false;
            zoomIn = k.Up[0]; zoomOut = k.Down[0];
            return true;
        }

        /// <summary>The camera's zoom: 1 at the game's own value, and always 1 on HK1.</summary>
        internal static float ViewZoom { get { return GameBridge.IsHK1 ? 1f : Silksong_Zoom(); } }

        /// <summary>Whether the zoom is off the game's own value.</summary>
        internal static bool Zoomed { get { return Mathf.Abs(ViewZoom - 1f) > ZoomAtNormal; } }

        /// <summary>What the camera plate names: the tracked object's label, the free view, or the
        /// game's camera.</summary>
        internal static string PlateLabel
        {
            // A held view shows the free-view name even in a use that began by tracking, since
            // Hold clears the target.
            get { return _inUse ? (_held ? Loc.T("Free view") : _label) : Loc.T("Game camera"); }
        }
        /// <summary>
        /// False when no GameManager exists, so BlocksKeyboard then holds whenever control is on.
        /// </summary>
        static bool GamePaused { get { GameManager gm = GameBridge.GameManagerOrNull; return gm != null && gm.isPaused; } }

        /// <summary>Follow this component with the camera. A different component just moves the target.</summary>
        /// <param name="label">The name the plate shows; the component's name when empty.</param>
        public static void Track(Component clicked, string label)
        {
            if (clicked == null) return;
            // Begin returns true at once for a running use, so tracking a second object only swaps
            // the target and keeps the recorded game mode and zoom.
            if (!Begin())
            {
                Plugin.Logger.LogWarning("[CamTrack] GameCameras/cameraTarget unavailable — cannot track.");
                return;
            }
            _target = clicked.transform;
            _label = string.IsNullOrEmpty(label) ? clicked.name : label;
            // Clearing _held and the pan velocity turns a panning use back into following, and a
            // fresh _vel keeps the last target's easing speed from carrying over.
            _vel = Vector3.zero;
            _held = false;
            _panVel = _panAcc = Vector2.zero;
            Plugin.Logger.LogInfo("[CamTrack] Tracking '" + _label + "'.");
        }

        /// <summary>Take the camera target from the game, remembering its mode.</summary>
        static bool Begin()
        {
            // A running use keeps what it recorded; taking the target again would save FREE as the
            // game's mode.
            if (_inUse && _camTarget != null) return true;
            GameCameras cam = GameCameras.instance;
            if (cam == null || cam.cameraTarget == null) return false;

            _camTarget = cam.cameraTarget;
            _gameMode = _camTarget.mode;
            _camTarget.mode = CameraTarget.TargetMode.FREE;
            _inUse = true;
            ClearView.Apply();
            return true;
        }

        /// <summary>Give the camera back. Safe to call when nothing is in use.</summary>
        public static void Release() { End("released"); }

        static void End(string why, bool sceneGone = false)
        {
            // The old values are copied first because all shared state is cleared before any
            // restore; if a restore throws, the use is already over and LateUpdate does not run
            // Tick again.
            bool wasInUse = _inUse;
            bool wasBounds = _boundsOpen;
            bool wasZoom = _zoomOurs;
            CameraTarget ct = _camTarget;

            _inUse = false;
            _control = false;
            _held = false;
            _panVel = _panAcc = Vector2.zero;
            _boundsOpen = false;
            _zoomOurs = false;
            _zoomDir = 0;
            _zoomWait = false;
            _sliderMoved = false;
            _virtualZoom = 0;
            _camTarget = null;
            _target = null;
            _keys = null;
            ShowInterface("the camera use ended");

            // With no use running, only the reset above applies and nothing is restored.
            if (!wasInUse) return;

            ClearView.Apply();
            // The zoom goes back only if this use changed it, and then to the value
            // Silksong_SetZoom recorded.
            if (!GameBridge.IsHK1 & wasZoom) Silksong_ZoomBack();
            if (ct != null)
            {
                // On HK1 only the mode from Hk1GameMode is given back, with no bounds or free-mode
                // handling.
                if (GameBridge.IsHK1) ct.mode = Hk1GameMode(ct);
                else Silksong_GiveBack(ct, wasBounds, sceneGone);
            }
            Plugin.Logger.LogInfo("[CamTrack] Camera back to the game (" + why + ").");
        }

        /// <summary>The mode to give back on HK1: the game's own unless it was following the hero or
        /// a lock zone; then the lock zone when the controller is locked, else the hero.</summary>
        static CameraTarget.TargetMode Hk1GameMode(CameraTarget ct)
        {
            // For example, a game mode of LOCK_ZONE while the controller is now FOLLOWING gives
            // back FOLLOW_HERO, so the mode matches the controller as it stands at the end.
            if (_gameMode != CameraTarget.TargetMode.FOLLOW_HERO && _gameMode != CameraTarget.TargetMode.LOCK_ZONE) return _gameMode;
            CameraController cc = ct.cameraCtrl;
            return cc != null && cc.mode == CameraController.CameraMode.LOCKED
                ? CameraTarget.TargetMode.LOCK_ZONE : CameraTarget.TargetMode.FOLLOW_HERO;
        }

        // ---- zoom (Silksong): the tk2d camera's ZoomFactor.

        /// <summary>The camera's zoom: 1 at the game's own value, and 1 with no hero or camera.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static float Silksong_Zoom()
        {
            // With no hero, 1 is reported whatever the tk2d camera holds.
            if (GameBridge.Hero == null) return 1f;
            GameCameras cam = GameCameras.SilentInstance;
            if (cam == null || cam.tk2dCam == null) return 1f;
            return cam.tk2dCam.ZoomFactor;
        }

        /// <summary>
        /// Sets the tk2d ZoomFactor and brings the far background along. The first change during a
        /// use records the zoom that End restores; a change made outside a use records nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Silksong_SetZoom(float zoom)
        {
            GameCameras cam = GameCameras.SilentInstance;
            if (cam == null || cam.tk2dCam == null) return;
            if (_inUse && !_zoomOurs)
            {
                _zoomBefore = cam.tk2dCam.ZoomFactor;
                _zoomOurs = true;
            }
            cam.tk2dCam.ZoomFactor = zoom;
            Silksong_SyncBackground(cam);
        }

        /// <summary>The zoom as the use found it, the background with it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Silksong_ZoomBack()
        {
            // End calls this only when _zoomOurs was set, and it returns to the zoom recorded at
            // the use's first change.
            GameCameras cam = GameCameras.SilentInstance;
            if (cam == null || cam.tk2dCam == null) return;
            cam.tk2dCam.ZoomFactor = _zoomBefore;
            Silksong_SyncBackground(cam);
        }

        /// <summary>
        /// The far background beside the zoom: LightBlurredBackground's OnCameraFovChanged, found once
        /// on GameCameras and bound to a delegate, is called with the field of view the zoom gives.
        /// Called only while the pass is active.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Silksong_SyncBackground(GameCameras gc)
        {
            // The lookup is by reflection on the name with a float parameter, and the delegate is
            // bound to that instance. When the method is missing, _blur stays null, so each call
            // searches again while the warning is written once.
            if (_blur == null || _blurFov == null)
            {
                // A scene change destroys the pass: stale reference, stale delegate, one search.
                _blurFov = null;
                LightBlurredBackground lb = gc.GetComponent<LightBlurredBackground>();
                if (lb == null) return;
                MethodInfo m = AccessTools.Method(typeof(LightBlurredBackground), "OnCameraFovChanged",
                    new[] { typeof(float) });
                if (m == null)
                {
                    if (!_blurWarned) Plugin.Logger.LogWarning(
                        "[CamTrack] LightBlurredBackground.OnCameraFovChanged not found: the far background does not follow the zoom.");
                    _blurWarned = true;
                    return;
                }
                _blur = lb;
                _blurFov = (Action<float>)Delegate.CreateDelegate(typeof(Action<float>), lb, m);
            }
            // An inactive pass is left alone. Example: a main camera field of view of 60 at zoom 2
            // gives 30; at zoom 0.2 it would be 300 and is capped at 179.9.
            if (!_blur.isActiveAndEnabled) return;
            // The field of view grows as the zoom shrinks; it is kept below 180 degrees.
            _blurFov.Invoke(Mathf.Min(179.9f, ForceCameraAspect.CurrentMainCamFov / Mathf.Max(ZoomAtNormal, gc.tk2dCam.ZoomFactor)));
        }

        /// <summary>Brings the far background in step with the current zoom (Silksong only).</summary>
        internal static void SyncBackground()
        {
            // Reaches the tk2d camera only through a NoInlining method, so on HK1 that body is
            // never compiled into this one.
            if (!GameBridge.IsHK1) Silksong_ResyncBackground();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Silksong_ResyncBackground()
        {
            GameCameras cam = GameCameras.SilentInstance;
            // Does nothing when the game's cameras or the tk2d camera are missing.
            if (cam != null && cam.tk2dCam != null) Silksong_SyncBackground(cam);
        }

        /// <summary>Zoom 1, the game's own. Only while zoomed.</summary>
        public static void ResetZoom()
        {
            // Zoomed reads ViewZoom, which is 1 with no hero, so with no hero nothing is reset.
            if (GameBridge.IsHK1 || !Zoomed) return;
            // Inside a use that has not zoomed yet, Silksong_SetZoom first records the current
            // zoom as the one to give back, then sets 1.
            Silksong_SetZoom(1f);
            Plugin.Logger.LogInfo("[CamTrack] Zoom reset to 1.");
        }

        /// <summary>The camera on and off: off ends the use, on starts camera control.</summary>
        public static void Toggle()
        {
            if (GameBridge.IsHK1) return;
            // Off ends the whole use, including a tracking use; on from no use starts control,
            // which takes the camera and holds the view.
            if (_inUse) End("the camera is off");
            else StartControl();
        }

        /// <summary>
        /// Camera control on and off while the camera is in use. On: the game's movement keys pan
        /// it and the game does not read the keyboard. Off keeps the view and gives the keyboard back.
        /// </summary>
        public static void ToggleControl()
        {
            // With a tracked target, control starts without holding; the first pan key press
            // switches to a held view.
            if (GameBridge.IsHK1 || !_inUse) return;
            if (_control) ControlOff("the swap");
            else StartControl();
        }

        /// <summary>A pick turns control off: the keyboard is the game's again. The camera stays.</summary>
        internal static void OnPick() { if (_control) ControlOff("a pick"); }

        /// <summary>
        /// Only the flag drops: the held position, the zoom and the opened bounds stay until the
        /// use ends.
        /// </summary>
        static void ControlOff(string why)
        {
            _control = false;
            Plugin.Logger.LogInfo("[CamTrack] Camera control off (" + why + "): the keyboard is the game's again. The camera stays.");
        }

        /// <summary>Camera control on, or says why it did not start.</summary>
        static void StartControl()
        {
            string problem = Silksong_StartControl();
            // A null problem means control started; otherwise the reason is logged and shown as a
            // toast.
            if (problem == null) return;
            Plugin.Logger.LogInfo("[CamTrack] Camera control not started: " + problem);
            ReloadToast.ShowCamera(Loc.T("Camera control not started"), problem);
        }

        // ---- interface: hidden while the camera is in use, shown again by the key, a right click
        // or the end of the use.

        internal static void ToggleInterface(string by)
        {
            if (!_inUse) return;
            if (_hidden) ShowInterface(by);
            else
            {
                // Pick mode is cancelled before hiding, so no pick stays active with the interface
                // gone.
                WorldPickMode.Cancel("the interface hides");
                _hidden = true;
                FabricUI.SetHidden(true);
                Plugin.Logger.LogInfo("[CamTrack] Interface hidden (" + by + "). A right click shows it again.");
            }
        }

        static void ShowInterface(string by)
        {
            // Returning when nothing is hidden lets End call this on every path.
            if (!_hidden) return;
            _hidden = false;
            FabricUI.SetHidden(false);
            Plugin.Logger.LogInfo("[CamTrack] Interface shown (" + by + ").");
        }

        // ---- manual zoom: the plate's slider and field.

        /// <summary>A zoom direction for the next frame's update, taken only when the plate may take
        /// the camera.</summary>
        internal static void VirtualZoom(int zoom)
        {
            // Outside a use, PlateTakesCamera may start one here, and a refused take leaves the
            // direction unset. The next Silksong_Tick reads and clears the value once, adding it
            // to the key direction before the clamp to -1..1.
            if (GameBridge.IsHK1 || !PlateTakesCamera()) return;
            _virtualZoom = zoom;
        }

        /// <summary>Where a zoom sits on the slider: 0.2..6 on a log scale, as 0..1.</summary>
        internal static float ZoomToSlider(float zoom)
        {
            // The formula is ln(z / 0.2) / ln(30): zoom 1 gives about 0.473, 0.2 gives 0 and 6
            // gives 1. Zooms below ZoomAtNormal are raised to it, and the result is clamped to
            // 0..1.
            return Mathf.Clamp01(Mathf.Log(Mathf.Max(zoom, ZoomAtNormal) / ZoomMin) / Mathf.Log(ZoomMax / ZoomMin));
        }

        /// <summary>The slider's value to the zoom, on the log scale. A value near 1's position takes 1
        /// and returns that position. HK1: the value is returned as it is.</summary>
        internal static float ZoomFromSlider(float t)
        {
            if (GameBridge.IsHK1) return t;
            // When the plate may not take the camera, the returned position follows the actual
            // zoom, so the slider springs back.
            if (!PlateTakesCamera()) return ZoomToSlider(Silksong_Zoom());
            float one = ZoomToSlider(1f);
            bool snap = Mathf.Abs(t - one) <= SliderSnap;
            // Example: t = 0.5 gives 0.2 × 30^0.5 ≈ 1.095; t = 0.46 lies within 0.03 of 0.473, so
            // it gives exactly 1 and moves the slider to 0.473.
            float z = snap ? 1f : ZoomMin * Mathf.Pow(ZoomMax / ZoomMin, Mathf.Clamp01(t));
            if (!Mathf.Approximately(z, Silksong_Zoom())) Silksong_SetZoom(z);
            _sliderMoved = true;   // the release logs once for the whole drag, not each value
            return snap ? one : t;
        }

        internal static void SliderReleased()
        {
            // Logs only when a drag changed something, and once for the whole drag.
            if (!_sliderMoved) return;
            _sliderMoved = false;
            Plugin.Logger.LogInfo(string.Format("[CamTrack] Zoom {0:0.00} from the plate's slider.", ViewZoom));
        }

        /// <summary>The plate's field: clamps to the range and sets.</summary>
        internal static void ZoomFromField(float zoom)
        {
            if (GameBridge.IsHK1 || !PlateTakesCamera()) return;
            // Example: 10 is clamped to 6 and 0.1 to 0.2; the log line is written even when the
            // value matched the current zoom.
            zoom = Mathf.Clamp(zoom, ZoomMin, ZoomMax);
            if (!Mathf.Approximately(zoom, Silksong_Zoom())) Silksong_SetZoom(zoom);
            Plugin.Logger.LogInfo(string.Format("[CamTrack] Zoom {0:0.00} from the plate's field.", zoom));
        }

        // ---- pan speed: the value being edited on the plate, else the config's.

        /// <summary>The pan's speed factor: the one being edited, or the config's.</summary>
        internal static float PanFactor { get { return _panDrag > 0 ? _panDrag : Plugin.Config.CameraPanSpeed; } }

        /// <summary>Whether the fast key has its own speed; off, it is twice the pan speed.</summary>
        internal static bool FastOwn { get { return Plugin.Config.CameraFastOwnSpeed; } }

        /// <summary>The fast key's speed factor: its own when the option is on, else twice the pan's.</summary>
        internal static float FastSpeed { get { return FastOwn ? (_fastDrag > 0 ? _fastDrag : Plugin.Config.CameraFastSpeed) : PanFactor * 2f; } }

        // ---- edits of the speeds: kept while the field is edited, written to the config once, at
        // the release.

        internal static void PanSpeedEdit(float speed) { _panDrag = speed; }

        /// <summary>Only while the fast key has its own speed.</summary>
        internal static void FastSpeedEdit(float speed) { if (FastOwn) _fastDrag = speed; }

        /// <summary>
        /// Each speed under edit is written to the config once and its field set back to 0, so
        /// PanFactor and FastSpeed read the config again. A value of 0 or less counts as no edit
        /// and is not written.
        /// </summary>
        internal static void SpeedReleased()
        {
            if (_panDrag > 0)
            {
                Plugin.Config.CameraPanSpeed = _panDrag; _panDrag = 0;
                Plugin.Logger.LogInfo(string.Format("[CamTrack] Pan speed {0:0.00} from the plate.", Plugin.Config.CameraPanSpeed));
            }
            if (_fastDrag > 0)
            {
                Plugin.Config.CameraFastSpeed = _fastDrag; _fastDrag = 0;
                Plugin.Logger.LogInfo(string.Format("[CamTrack] Fast speed {0:0.00} from the plate.", Plugin.Config.CameraFastSpeed));
            }
        }

        /// <summary>Flips whether the fast key has its own speed.</summary>
        internal static void ToggleFastOwn()
        {
            // The flag is flipped in the config itself; with it off, FastSpeed is PanFactor × 2,
            // for example 3 at a pan speed of 1.5.
            StitchworkConfig c = Plugin.Config;
            c.CameraFastOwnSpeed = !c.CameraFastOwnSpeed;
            Plugin.Logger.LogInfo(c.CameraFastOwnSpeed
                ? string.Format("[CamTrack] The fast key has its own speed, {0:0.00}.", c.CameraFastSpeed)
                : string.Format("[CamTrack] The fast key is {0:0.##} times the pan speed again.", 2f));
        }

        /// <summary>
        /// How much one pan key speed shows at this zoom: 1 / zoom for an orthographic camera, else
        /// the ratio of the tangents of the half angle before and after the zoom, capped at 75 degrees.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static float Silksong_ViewScale(float zoom)
        {
            GameCameras cam = GameCameras.SilentInstance;
            Camera lens = cam != null ? cam.mainCamera : null;
            // With an orthographic or missing lens the scale is the inverse zoom, so zoom 2 gives
            // 0.5; the zoom is floored at 0.2 here.
            if (lens == null || lens.orthographic)
                return 1f / Mathf.Max(ZoomMin, zoom);
            // Example, perspective at a 60 degree field of view: half is 30 degrees; zoom 2 gives
            // h = 60 and 0.577 / 1.732 ≈ 0.33, and zoom 0.5 gives h = 15 and about 2.15.
            float half = Mathf.Min(lens.fieldOfView * 0.5f, 75f) * Mathf.Deg2Rad;
            // Capping h keeps its tangent finite when a large zoom would push the angle toward 90
            // degrees.
            float h = Mathf.Min(half * Mathf.Max(zoom, PanStop), 1.3089969f);   // 75 degrees
            return Mathf.Tan(half) / Mathf.Tan(h);
        }

        /// <summary>
        /// Whether the plate may take the camera: a running use, or a camera the game does not own.
        /// A refusal is logged and shown at most every three seconds.
        /// </summary>
        static bool PlateTakesCamera()
        {
            if (GameBridge.IsHK1) return false;
            // A running use always may; otherwise the plate starts one by taking the camera.
            if (_inUse) return true;
            string refusal = Silksong_TakeCamera();
            if (refusal == null)
            {
                Plugin.Logger.LogInfo("[CamTrack] Camera use started from the plate.");
                return true;
            }
            // Refusals within three unscaled seconds of the last one return false silently, so a
            // dragged slider does not flood the log and toasts.
            if (Time.unscaledTime < _nextRefusal) return false;
            _nextRefusal = Time.unscaledTime + 3f;
            Plugin.Logger.LogInfo("[CamTrack] Camera not zoomed: " + refusal);
            ReloadToast.ShowCamera(Loc.T("Camera not zoomed"), refusal);
            return false;
        }

        /// <summary>Takes the camera. Returns null when it is taken, else the reason it is not.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string Silksong_TakeCamera()
        {
            // Checks run in order: a hero, the cameras, the game not owning the camera, then
            // Begin.
            if (GameBridge.Hero == null)
                return Loc.T("Camera control works in a game scene.");
            GameCameras cam = GameCameras.SilentInstance;
            if (cam == null || cam.cameraController == null || cam.cameraTarget == null)
                return Loc.T("Camera control works in a game scene.");
            if (GameOwnsCamera(cam.cameraController, cam.cameraTarget))
                return Loc.T("The game moves the camera now. Try again after this scene.");
            if (!Begin())
                return Loc.T("Camera control works in a game scene.");
            if (_target == null && !_held) Hold(cam.cameraController);   // a use that has not tracked holds the view
            return null;
        }

        /// <summary>
        /// Gives the camera back: the scene bounds as they were; a target that was free stays free,
        /// any other ends free mode, and while time is stopped the camera is put back at its start.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Silksong_GiveBack(CameraTarget ct, bool boundsOpen, bool sceneGone)
        {
            CameraController ctrl = ct.cameraCtrl;
            // The bounds go back only when Hold opened them during this use, to the value Hold
            // recorded.
            if (boundsOpen && ctrl != null) ctrl.SetAllowExitingSceneBounds(_boundsBefore);
            // A target in manual free mode now, or one the game had in FREE, stays FREE; any other
            // goes through EndFreeMode.
            if (ct.IsFreeModeManual || _gameMode == CameraTarget.TargetMode.FREE)
            {
                ct.mode = CameraTarget.TargetMode.FREE;
                return;
            }
            ct.EndFreeMode();
            // Repositioning runs only with time stopped, a controller and a hero controller, and
            // not when sceneGone is set by a room change or a lost target.
            if (sceneGone || ctrl == null || ct.hero_ctrl == null || Time.timeScale > Mathf.Epsilon) return;
            ct.PositionToStart();
            Vector3 pos = ct.transform.position;
            // SnapTo then moves the controller straight to the target's new start position.
            ctrl.SnapTo(pos.x, pos.y);
        }

        /// <summary>The camera's keys: control, release, hide and reset.</summary>
        internal static void PollKeys()
        {
            if (GameBridge.IsHK1) return;
            StitchworkConfig c = Plugin.Config;
            // CameraDepth's keys are polled every frame, before the branches below.
            CameraDepth.PollKeys();
            // Each branch returns after acting, so one camera key is handled per frame, in the
            // priority control, release, hide, reset.
            if (c.CameraControlKey.Down) { Toggle(); return; }
            // The release key only swaps control while a use runs; it does not end the use.
            if (_inUse && Input.GetKeyDown(c.CameraReleaseKey)) { ToggleControl(); return; }
            if (_inUse && c.CameraHideKey.Down) { ToggleInterface("the key"); return; }
            if (BlocksKeyboard && Input.GetKeyDown(c.CameraResetKey)) ResetZoom();
        }

        /// <summary>Camera control on: needs the game's movement keys, none of them a Stitchwork key,
        /// and the camera. Returns the reason when control does not start.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static string Silksong_StartControl()
        {
            if (GameBridge.IsHK1) return Loc.T("Camera control works in a game scene.");
            // Checks run with the camera taken last, so a key problem or clash never leaves a new
            // use running.
            Stitchwork.Util.GameKeys.Movement keys = Stitchwork.Util.GameKeys.SilksongMovement();
            if (keys == null) return Loc.T("The game's controls are not ready.");
            if (keys.Problem != null) return keys.Problem;
            string clash = KeyClash(keys);
            if (clash != null) return clash;
            string refusal = Silksong_TakeCamera();
            if (refusal != null) return refusal;
            // The key set is captured here and used until control ends, so a change to the game's
            // bindings takes effect at the next start.
            _keys = keys;
            _control = true;
            _controlStarts++;
            Plugin.Logger.LogInfo("[CamTrack] Camera control on: the movement keys move the camera, and the game does not read the keyboard.");
            return null;
        }

        /// <summary>
        /// Whether the game has the camera under its own control: its manual free mode, or a
        /// controller that is neither following nor locked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool GameOwnsCamera(CameraController ctrl, CameraTarget ct)
        {
            // FOLLOWING and LOCKED are the only controller modes in which the camera is taken or
            // kept; Silksong_Tick ends the use once this turns true.
            return ct.IsFreeModeManual || (ctrl.mode != CameraController.CameraMode.FOLLOWING &&
                ctrl.mode != CameraController.CameraMode.LOCKED);
        }

        /// <summary>
        /// Holds the camera where it stands: records the position and opens the scene bounds once,
        /// remembering what they were.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Hold(CameraController ctrl)
        {
            Vector3 pos = ctrl.transform.position;
            _pos = new Vector2(pos.x, pos.y);
            _held = true;
            // Clearing the target stops the following until Track sets a new one.
            _target = null;
            // The bounds are opened once per use, so _boundsBefore keeps the game's value and not
            // the true set by an earlier Hold.
            if (_boundsOpen) return;
            _boundsBefore = ctrl.AllowExitingSceneBounds;
            ctrl.SetAllowExitingSceneBounds(true);
            _boundsOpen = true;
        }

        /// <summary>A Stitchwork key that is also a movement key in the game would answer both.</summary>
        static string KeyClash(Stitchwork.Util.GameKeys.Movement keys)
        {
            ConfigFile file = Plugin.Config.File;
            // Every config entry of type KeyCode or KeyChord is checked, a chord by its Key alone;
            // the first that equals any game movement key names the clash.
            foreach (ConfigDefinition d in file.Keys)
            {
                ConfigEntryBase entry = file[d];
                KeyCode k = entry.SettingType == typeof(KeyCode) ? (KeyCode)entry.BoxedValue
                    : entry.SettingType == typeof(KeyChord) ? ((KeyChord)entry.BoxedValue).Key : 0;
                // Entries of other types, and keys read as 0, are skipped.
                if (k == 0) continue;
                foreach (KeyCode game in keys.All())
                    if (game == k) return string.Format(Loc.T(
                        "{0} is a movement key in the game and a Stitchwork key. Change one of the two: Settings > Keys here, or the game's controls."),
                        KitKeys.Name(game));
            }
            return null;
        }

        /// <summary>Call me from LateUpdate. An error gives the camera back to the game.</summary>
        public static void LateUpdate()
        {
            // CameraDepth ticks every frame, whether or not a use runs.
            CameraDepth.Tick();
            if (!_inUse) return;
            ClearView.Hold();
            try { Tick(); }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[CamTrack] The camera update failed; the camera goes back to the game. " + e);
                // End runs inside its own try, so a failing restore is logged and LateUpdate does
                // not throw; as End clears the state before restoring, the next frame finds no
                // use.
                try { End("an error"); }
                catch (Exception f) { Plugin.Logger.LogError("[CamTrack] The give-back failed too. " + f); }
            }
        }

        static void Tick()
        {
            // A lost camera target counts as a vanished scene, so the give-back skips
            // repositioning.
            if (_camTarget == null) { End("the game's camera is gone", sceneGone: true); return; }

            // a right click shows a hidden interface
            if (_hidden && Input.GetMouseButtonDown(1)) ShowInterface("a right click");

            // The game switching the target out of FREE during the use becomes the mode to give
            // back, and FREE is forced again.
            if (_camTarget.mode != CameraTarget.TargetMode.FREE)
            {
                _gameMode = _camTarget.mode;                 // the game changed its mind; remember, hold
                _camTarget.mode = CameraTarget.TargetMode.FREE;
            }

            // On Silksong the frame's zoom and pan run first; a false return means the use ended
            // this frame.
            if (!GameBridge.IsHK1 && !Silksong_Tick()) return;

            if (_held) return;   // panning owns the camera now

            if (_target == null) { End("the followed object is gone"); return; }
            // With time stopped, FollowStopped already moved the controller; a SmoothDamp on the
            // scaled delta time, which is then 0, would not move the target.
            if (!GameBridge.IsHK1 && Time.timeScale <= Mathf.Epsilon) return;

            // Track: ease the camera target toward the followed object.
            Vector3 pos = _camTarget.transform.position;
            Vector3 goal = new Vector3(_target.position.x, _target.position.y, pos.z);
            // A 0.12 second smoothing time on the default scaled delta; z stays the camera
            // target's own, so only x and y follow.
            _camTarget.transform.position = Vector3.SmoothDamp(pos, goal, ref _vel, 0.12f);
        }

        /// <summary>
        /// Camera control, zoom and pan (Silksong). Returns false the frame the camera was given back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool Silksong_Tick()
        {
            if (GameBridge.IsHK1) return true;

            Vector2 free = Vector2.zero;
            // The plate's virtual zoom is consumed here, so it acts for this one frame.
            int dir = _virtualZoom;
            _virtualZoom = 0;
            // With no control, no held view, no zoom of this use and no zoom asked, the frame
            // needs only the stopped-time follow.
            if (!_control && !_held && !_zoomOurs && dir == 0 && !PathPlays)
                return FollowStopped();

            CameraController ctrl = _camTarget.cameraCtrl;
            if (ctrl == null) { End("the game's camera is gone", sceneGone: true); return false; }
            // The game taking the camera ends the use, and a toast tells the player.
            if (GameOwnsCamera(ctrl, _camTarget)) { End("the game took the camera"); ReloadToast.ShowCamera(Loc.T("Camera released"), Loc.T("The game moves the camera now.")); return false; }

            bool fast = false;
            // Keys are ignored while the game is paused or a text field has focus, so typing does
            // not pan.
            if (_control && _keys != null && !GamePaused && !GUIHelper.IsTextFieldFocused)
            {
                if (Input.GetKey(KeyCode.LeftControl))   // Up and Down zoom in place of the pan
                    dir += (AnyHeld(_keys.Up) ? 1 : 0) - (AnyHeld(_keys.Down) ? 1 : 0);
                else
                {
                    free.x += (AnyHeld(_keys.Right) ? 1f : 0f) - (AnyHeld(_keys.Left) ? 1f : 0f);
                    free.y += (AnyHeld(_keys.Up) ? 1f : 0f) - (AnyHeld(_keys.Down) ? 1f : 0f);
                    // The fast key is read only while panning, not while Left Control zooms.
                    fast = Input.GetKey(Plugin.Config.CameraFastKey);
                }
            }

            // The clamp is needed because the virtual zoom and the keys can add up to 2; the zoom
            // changes here before the pan uses it for the view scale.
            float zoom = Silksong_ZoomInput(Silksong_Zoom(), Mathf.Clamp(dir, -1, 1));

            Vector2 goalPos = Vector2.zero;
            if (free != Vector2.zero)
            {
                // The first pan input in a tracking use switches to a held view at the
                // controller's current position.
                if (!_held) Hold(ctrl);
                float viewScale = GameBridge.IsHK1 ? 1f : Silksong_ViewScale(zoom);
                // Example: pan speed 1, fast off, zoom 2 on an orthographic lens gives 16 × 1 ×
                // 0.5 = 8 units a second; a diagonal (1, 1) is normalized, so it is no faster than
                // a straight pan.
                goalPos = free.normalized * (PanSpeed * (fast ? FastSpeed : PanFactor) * viewScale);
            }

            // When not held, the pan speed is zeroed so a later Hold starts from rest.
            if (!_held || PathPlays)
                _panVel = _panAcc = Vector2.zero;
            else if (goalPos != Vector2.zero || _panVel != Vector2.zero)
            {
                // SmoothDamp's own velocity, carried between frames.
                _panVel = Vector2.SmoothDamp(_panVel, goalPos, ref _panAcc, PanEase, float.PositiveInfinity, Time.unscaledDeltaTime);
                // After the keys are released, the eased speed decays until it is below 0.01 units
                // a second and then stops exactly, so the camera does not creep.
                if (goalPos == Vector2.zero && _panVel.sqrMagnitude < 1e-4f) _panVel = _panAcc = Vector2.zero;
                _pos += _panVel * Time.unscaledDeltaTime;   // unscaled: the camera moves while time is stopped
            }
            // The snap runs on every held frame, including frames with no pan, so the camera stays
            // at _pos.
            if (_held) ctrl.SnapTo(_pos.x, _pos.y);
            else if (!FollowStopped()) return false;   // the target went: the camera is given back already

            // The far background follows the zoom every frame the camera moves.
            if (_zoomOurs)
            {
                GameCameras gc = GameCameras.SilentInstance;
                if (gc != null && gc.tk2dCam != null) Silksong_SyncBackground(gc);
            }
            return true;
        }

        static bool PathPlays { get { return false; } }

        /// <summary>The zoom keys: one step on the press, then, after ZoomHoldDelay of holding, a
        /// continuous ramp. Crossing 1 stops at 1 until the key is let go. Returns the new zoom.</summary>
        static float Silksong_ZoomInput(float zoom, int dir)
        {
            if (GameBridge.IsHK1) return zoom;
            // No direction resets the hold, so the next press counts as new and takes a single
            // step.
            if (dir == 0)
            {
                _zoomDir = 0; _zoomWait = false;
                return zoom;
            }
            float factor;
            // A new direction, including a reversal while held, starts over: one step at once and
            // the hold timer from 0.
            if (dir != _zoomDir)
            {
                _zoomDir = dir; _zoomHeldFor = 0; _zoomWait = false;
                factor = dir > 0 ? ZoomStep : 1f / ZoomStep;
            }
            else
            {
                // After a stop at 1, the held key does nothing until it is released.
                if (_zoomWait) return zoom;
                _zoomHeldFor += Time.unscaledDeltaTime;
                if (_zoomHeldFor < ZoomHoldDelay) return zoom;
                // Frame-rate independent: over one held second the per-frame factors multiply to
                // e^0.7 ≈ 2.01, whatever the frame times.
                factor = Mathf.Exp(dir * ZoomHoldRate * Time.unscaledDeltaTime);
            }
            // Example: zoom 5.9 stepping in gives 6.195, which is limited to 6; a zoom already at
            // 6 or more stays as it is.
            float next = dir > 0 ? (zoom >= ZoomMax ? zoom : Mathf.Min(zoom * factor, ZoomMax))
                : (zoom <= ZoomMin ? zoom : Mathf.Max(zoom * factor, ZoomMin));
            // Example: zoom 0.98 stepping in would give 1.029, so it stops at 1. A zoom of 1 lies
            // inside 0.999..1.001 and passes, so the next press moves on to 1.05.
            if (zoom < 0.999f && next > 1f || zoom > 1.001f && next < 1f)
            {
                next = 1f;
                _zoomWait = true;
                Plugin.Logger.LogInfo("[CamTrack] Zoom stopped at 1.");
            }
            if (!Mathf.Approximately(next, zoom)) Silksong_SetZoom(next);
            return next;
        }

        /// <summary>Whether any of these keys is held.</summary>
        static bool AnyHeld(List<KeyCode> keys)
        {
            for (int i = 0; i < keys.Count; i++)
                if (Input.GetKey(keys[i])) return true;
            return false;
        }

        /// <summary>
        /// While time is stopped, the tracked object is followed by moving the controller itself.
        /// Returns false when the object is gone and the camera was given back.
        /// </summary>
        static bool FollowStopped()
        {
            // Only a following view with time stopped needs this; otherwise Tick's scaled easing
            // moves the target, and a held view is snapped in Silksong_Tick.
            if (_held || Time.timeScale > Mathf.Epsilon) return true;
            if (_target == null) { End("the followed object is gone"); return false; }
            CameraController ctrl = _camTarget.cameraCtrl;
            if (ctrl == null) return true;
            Vector3 pos = ctrl.transform.position;
            Vector3 goal = new Vector3(_target.position.x, _target.position.y, pos.z);
            // The unscaled delta time keeps the easing moving while Time.timeScale is 0, and the
            // easing shares _vel with Tick's.
            Vector3 next = Vector3.SmoothDamp(pos, goal, ref _vel, 0.12f, float.PositiveInfinity, Time.unscaledDeltaTime);
            ctrl.SnapTo(next.x, next.y);
            return true;
        }

        public static void OnSceneUnloaded()
        {
            // A room change ends the use with sceneGone, so the give-back does not reposition the
            // camera.
            if (_inUse) End("the room changed", sceneGone: true);
        }
    }
}
