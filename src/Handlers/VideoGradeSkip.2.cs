/*
 * A Harmony prefix on ColorCorrectionCurvesAnimator.DoPlay, active when VideoSkipColorGrading is
 * on, that skips the colour-grade animation for cinematics whose clip has a replacement video.
 * Patch must run first, because it looks up the two private fields the prefix reads.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Stitchwork.Handlers
{
    internal static class VideoGradeSkip
    {
        private static FieldInfo _ccaCurves;
        private static FieldInfo _ccaPlayer;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Patch(Harmony harmony)
        {
            _ccaCurves = AccessTools.Field(typeof(ColorCorrectionCurvesAnimator), "curves");
            _ccaPlayer = AccessTools.Field(typeof(ColorCorrectionCurvesAnimator), "getDurationFromCinematic");
            harmony.Patch(AccessTools.Method(typeof(ColorCorrectionCurvesAnimator), "DoPlay"),
                prefix: new HarmonyMethod(typeof(VideoGradeSkip), nameof(DoPlayPrefix)));
        }

        /// <summary>
        /// Returning true lets the original DoPlay run. Once a replacement is found, the curves are
        /// reset to neutral: saturation 1 and identity ramps (0→0, 1→1) on every channel. The
        /// original is then skipped, even when the curves field could not be read.
        /// </summary>
        private static bool DoPlayPrefix(ColorCorrectionCurvesAnimator __instance)
        {
            if (!Plugin.Config.VideoSkipColorGrading) return true;

            var player = _ccaPlayer?.GetValue(__instance) as CinematicPlayer;
            if (player == null || player.videoClip == null) return true;
            string name = player.videoClip.VideoFileName;
            if (VideoHandler.FindFor(player.videoClip) == null) return true;

            var curves = _ccaCurves?.GetValue(__instance) as UnityStandardAssets.ImageEffects.ColorCorrectionCurves;
            if (curves != null)
            {
                curves.saturation = 1f;
                curves.redChannel = AnimationCurve.Linear(0f, 0f, 1f, 1f);
                curves.greenChannel = AnimationCurve.Linear(0f, 0f, 1f, 1f);
                curves.blueChannel = AnimationCurve.Linear(0f, 0f, 1f, 1f);
                curves.UpdateParameters();
                curves.UpdateMaterial();
            }

            Plugin.Logger.LogInfo($"[Video] '{name}': cinematic colour-grade animation skipped for the replacement (VideoSkipColorGrading).");
            return false;
        }
    }
}
