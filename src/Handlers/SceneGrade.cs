/*
 * Finds and toggles the ColorCorrectionCurves component on the scene colour manager. Curves caches
 * the component, searching at most once a second while it is missing and never on HK1. SetGradeOff
 * records the wanted state and applies it at once. Tick must keep being called, because it turns
 * the component back off whenever it is found enabled while GradeOff holds.
 */
using System.Runtime.CompilerServices;
using Stitchwork.Util;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace Stitchwork.Handlers;

/// The scene camera's grading curves, for toggling off over a recoloured hero.
///
/// Silksong's grading hangs off GameCameras.sceneColorManager; the game re-enables it
/// on its own, so Tick keeps it off while GradeOff holds. Without a colour manager
/// nothing is found.
internal static class SceneGrade
{
    private static ColorCorrectionCurves _curves;
    private static float _nextLookup;
    public static bool GradeOff { get; private set; }

    private static ColorCorrectionCurves Curves {
        get {
            // Unity's overloaded null check also treats a destroyed component as null, so a lost
            // camera starts a fresh search.
            if (_curves != null) {
                return _curves;
            }
            if (Time.unscaledTime < _nextLookup) {
                return null;
            }
            _nextLookup = Time.unscaledTime + 1f; // look again at most once a second
            if (GameBridge.IsHK1) {
                return null;
            }
            _curves = SilksongCurves();
            return _curves;
        }
    }

    // Own method so the view types load only past the gate above.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static ColorCorrectionCurves SilksongCurves()
    {
        GameCameras cameras = GameCameras.SilentInstance;
        return cameras != null && cameras.sceneColorManager != null
            ? cameras.sceneColorManager.GetComponent<ColorCorrectionCurves>()
            : null;
    }
    public static bool Available => Curves != null;
    /// <summary>
    /// Reads 1 when no curves are found.
    /// </summary>
    public static float Saturation => Curves != null ? Curves.saturation : 1f;

    public static void SetGradeOff(bool off)
    {
        GradeOff = off;
        ColorCorrectionCurves curves = Curves;
        if (curves == null) {
            return;
        }
        if (off) {
            // GradeOff is recorded even when no curves exist yet; Tick applies it once they are
            // found.
            curves.enabled = false;
        } else if (!InCinematic()) {
            // Restore re-enables unless a cutscene is what turned the grade off; the
            // cutscene's own end handling restores it after.
            curves.enabled = true;
        }
    }

    public static void Tick()
    {
        // With the grade on, Tick leaves the component alone, so the game's own enabling stands.
        if (!GradeOff) {
            return;
        }
        ColorCorrectionCurves curves = Curves;
        if (curves != null && curves.enabled) {
            curves.enabled = false; // the game disables it in cutscenes and re-enables on exit
        }
    }

    private static bool InCinematic() =>
        !GameBridge.IsHK1 && SilksongInCinematic();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool SilksongInCinematic()
    {
        GameCameras cameras = GameCameras.SilentInstance;
        return cameras != null && cameras.IsInCinematic;
    }
}
