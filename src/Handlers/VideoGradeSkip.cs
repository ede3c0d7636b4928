/*
 * When VideoSkipColorGrading is on and the cinematic behind a ColorCorrectionCurvesAnimator has a
 * replacement found by VideoHandler.FindFor, a Harmony prefix stops DoPlay and leaves neutral
 * colour curves. Patch must run first, so the two private fields the prefix reads by reflection
 * are resolved; if the player field stays null, DoPlay always runs.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace Stitchwork.Handlers;

internal static class VideoGradeSkip {
    private static FieldInfo? _ccaCurves;
    private static FieldInfo? _ccaPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Patch(Harmony harmony) {
        _ccaCurves = AccessTools.Field(typeof(ColorCorrectionCurvesAnimator), "curves");
        // The getDurationFromCinematic field holds the CinematicPlayer whose clip decides the
        // skip.
        _ccaPlayer = AccessTools.Field(typeof(ColorCorrectionCurvesAnimator), "getDurationFromCinematic");

        harmony.Patch(
            AccessTools.Method(typeof(ColorCorrectionCurvesAnimator), "DoPlay"),
            prefix: new HarmonyMethod(typeof(VideoGradeSkip), nameof(DoPlayPrefix)));
    }

    // prefix: for a cinematic whose video has a replacement, the colour-grade
    // animation is skipped and the curves are reset instead: saturation 1,
    // linear R/G/B.
    private static bool DoPlayPrefix(ColorCorrectionCurvesAnimator __instance) {
        if (!Plugin.Config.VideoSkipColorGrading)
            return true;

        // An unresolved field yields null here, so the original DoPlay runs.
        CinematicPlayer? player = _ccaPlayer?.GetValue(__instance) as CinematicPlayer;
        if (player == null || player.videoClip == null)
            return true;

        string name = player.videoClip.VideoFileName;
        if (VideoHandler.FindFor(player.videoClip) == null)
            return true;

        ColorCorrectionCurves? curves = _ccaCurves?.GetValue(__instance) as ColorCorrectionCurves;
        // Without the curves component the animation is still skipped, leaving the current grade
        // as it is.
        if (curves != null) {
            curves.saturation   = 1f;
            // Linear from (0,0) to (1,1) maps each level to itself, e.g. 0.5 stays 0.5.
            curves.redChannel   = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            curves.greenChannel = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            curves.blueChannel  = AnimationCurve.Linear(0f, 0f, 1f, 1f);
            curves.UpdateParameters();
            curves.UpdateMaterial();
        }

        Plugin.Logger.LogInfo($"[Video] '{name}': cinematic colour-grade animation skipped for the replacement (VideoSkipColorGrading).");
        // False makes Harmony skip the original DoPlay.
        return false;
    }
}
