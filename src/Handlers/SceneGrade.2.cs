namespace Stitchwork.Handlers;

using UnityStandardAssets.ImageEffects;

/// <summary>
/// Grade-off lookup. Silksong's scene grade is a <c>ColorCorrectionCurves</c> on
/// <c>GameCameras.sceneColorManager</c>. Only Silksong is supported; <see cref="Available"/> is
/// false in Hollow Knight (and before the lookup succeeds).
/// </summary>
internal static class SceneGrade
{
    // Resolved once on first success and kept; a later failure caches nothing —
    // callers guard for null.
    private static ColorCorrectionCurves _curves;
    // Unavailability is re-probed at most once a second.
    private static float _nextLookup;

    /// <summary>
    /// Stays set even while the component is missing, so Tick applies it once the lookup succeeds.
    /// </summary>
    public static bool GradeOff { get; private set; }

    private static ColorCorrectionCurves Curves
    {
        get
        {
            // Unity's overloaded null check also treats a destroyed component as null, so a camera
            // rebuilt on scene load is found again.
            if (_curves != null) return _curves;
            // Unscaled time keeps re-probing while the game is paused; a failed lookup at t=10
            // retries no sooner than t=11.
            if (UnityEngine.Time.unscaledTime < _nextLookup) return null;
            _nextLookup = UnityEngine.Time.unscaledTime + 1f;
            if (!Util.GameBridge.IsHK1) _curves = SilksongCurves();
            return _curves;
        }
    }

    // Silksong only; kept out of line so the Hollow Knight flavour never compiles it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static ColorCorrectionCurves SilksongCurves()
    {
        var gcam = GameCameras.SilentInstance;
        return gcam != null && gcam.sceneColorManager != null
            ? gcam.sceneColorManager.GetComponent<ColorCorrectionCurves>()
            : null;
    }

    /// <summary>True while the game's scene grade component exists to be controlled.</summary>
    public static bool Available => Curves != null;

    /// <summary>The current <c>ColorCorrectionCurves.saturation</c>, or 1 when the component is
    /// not available.</summary>
    public static float Saturation => Curves != null ? Curves.saturation : 1f;

    /// <summary>Turns the scene grade on/off game-wide. Turning it off disables the component;
    /// turning it back on only re-enables it outside cinematics.</summary>
    public static void SetGradeOff(bool off)
    {
        // Recorded before the null check so a later Tick can enforce it.
        GradeOff = off;
        var curves = Curves;
        if (curves == null) return;
        if (off) curves.enabled = false;
        else if (!InCinematic()) curves.enabled = true;
    }

    /// <summary>Re-asserts grade-off: while it is on, disables the component whenever it has been
    /// enabled again.</summary>
    public static void Tick()
    {
        if (!GradeOff) return;
        var curves = Curves;
        // Writes only when something re-enabled the component, so repeated calls cost a read.
        if (curves != null && curves.enabled) curves.enabled = false;
    }

    // Only Silksong has cinematics to check; Hollow Knight never reaches the accessor below.
    private static bool InCinematic()
    {
        return !Util.GameBridge.IsHK1 && SilksongInCinematic();
    }

    /// <summary>
    /// Kept out of line like SilksongCurves, for the same reason.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool SilksongInCinematic()
    {
        var gcam = GameCameras.SilentInstance;
        return gcam != null && gcam.IsInCinematic;
    }
}
