using UnityEngine;

namespace Stitchwork.GUI;

/// <summary>
/// Aims the game's own camera at one interactible — they leave a bench and never see the UI
/// again, and a faded bench is an odd thing cut out of the running scene (the surroundings
/// are what make the piece land).
///
/// Drives the <c>CameraTarget</c> the game's cinematics use, in its free mode, so
/// the move is the game's own. That has to happen AFTER `GameCameras` has run its `LateUpdate`
/// or Hornet reasserts herself the same frame — the game's cutscenes take the same slot.
/// </summary>
public static class CameraTracker
{
    private static string _label = "";
    private static Transform _target;
    private static CameraTarget _camTarget;
    private static Vector3 _vel;

    /// <summary>
    /// Null clicks are ignored. A missing game camera target only logs a warning, so earlier
    /// tracking state is left unchanged.
    /// </summary>
    public static void Track(Component clicked, string label)
    {
        if (clicked == null) return;
        GameCameras cameras = GameCameras.instance;
        if (cameras == null || cameras.cameraTarget == null)
        {
            Plugin.Logger.LogWarning("[CamTrack] GameCameras/cameraTarget unavailable — cannot track.");
            return;
        }
        _camTarget = cameras.cameraTarget;
        _target = clicked.transform;
        // An empty or null label falls back to the clicked object's name.
        _label = string.IsNullOrEmpty(label) ? clicked.name : label;
        // Resetting the damping velocity makes a new target start from rest, not with the last
        // target's speed.
        _vel = Vector3.zero;
        _camTarget.mode = CameraTarget.TargetMode.FREE;
        Plugin.Logger.LogInfo($"[CamTrack] Tracking '{_label}'.");
    }

    /// <summary>Give the camera back to Hornet — the CameraTarget's own follow takes over.</summary>
    public static void Release()
    {
        // Clears both references even when the camera target is already gone, so calling this
        // twice is harmless.
        if (_camTarget != null) _camTarget.mode = CameraTarget.TargetMode.FOLLOW_HERO;
        _camTarget = null;
        _target = null;
        Plugin.Logger.LogInfo("[CamTrack] Released — camera follows Hornet.");
    }

    /// <summary>Late, so <c>GameCameras</c> has already settled and the mode sticks.</summary>
    public static void LateUpdate()
    {
        if (_target == null && _camTarget == null) return;
        // Only one reference is left, for example the target was destroyed, so give the camera
        // back.
        if (_target == null || _camTarget == null) { Release(); return; }

        Vector3 from = _camTarget.transform.position;
        // Only x and y follow the target, and the camera's own depth is kept.
        Vector3 to = new Vector3(_target.position.x, _target.position.y, from.z);
        // The smoothing time is 0.12 s, and _vel carries the damping state from frame to frame.
        _camTarget.transform.position = Vector3.SmoothDamp(from, to, ref _vel, 0.12f);

        // Keep the flag pinned — `GameCameras` puts it back to follow-hero when the room's own
        // lock release fires, and we would fight that every frame.
        if (_camTarget.mode != CameraTarget.TargetMode.FREE)
            _camTarget.mode = CameraTarget.TargetMode.FREE;
    }

    public static bool Tracking => _target != null;
    internal static string Label => _label;
    internal static Transform Target => _target;

    /// <summary>Whatever was plugged goes with the scene. Releases only while something is tracked.</summary>
    public static void OnSceneUnloaded()
    {
        // The guard skips the release and its log line when nothing is held.
        if (_target != null || _camTarget != null) Release();
    }
}
