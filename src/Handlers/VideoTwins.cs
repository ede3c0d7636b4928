/*
 * A Harmony postfix on StagTravel.GetVideoReference hands each ride video and its 30FPS
 * counterpart to VideoHandler.NoteTwin, once for the normal pair and once for the children pair.
 * Patch reads the four private fields by reflection and installs the postfix only when all of them
 * resolve.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TeamCherry.Cinematics;

namespace Stitchwork.Handlers;

internal static class VideoTwins {
    // Bellway (Stag) ride videos (StagTravel.normalVideo/childrenVideo) each have
    // a 30FPS twin. StagTravel.GetVideoReference is patched to note both pairs,
    // capturing the game's own references without matching clip names.
    private static FieldInfo? _normal;
    private static FieldInfo? _children;
    private static FieldInfo? _normal30;
    private static FieldInfo? _children30;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Patch(Harmony harmony) {
        _normal = AccessTools.Field(typeof(StagTravel), "normalVideo");
        _children = AccessTools.Field(typeof(StagTravel), "childrenVideo");
        _normal30 = AccessTools.Field(typeof(StagTravel), "normalVideo30FPS");
        _children30 = AccessTools.Field(typeof(StagTravel), "childrenVideo30FPS");

        // If any field is missing, no postfix is installed, so no pair is ever noted.
        if (_normal == null || _children == null || _normal30 == null || _children30 == null) {
            Plugin.Logger.LogWarning("[Video] StagTravel's video fields did not resolve: a Bellway ride video replaces only its own name.");
            return;
        }

        harmony.Patch(
            AccessTools.Method(typeof(StagTravel), "GetVideoReference"),
            postfix: new HarmonyMethod(typeof(VideoTwins), nameof(GetVideoReferencePostfix)));
    }

    /// <summary>
    /// The null-forgiving reads rely on Patch returning early when a field is null. The postfix
    /// runs after every GetVideoReference call, so the same pairs are noted again each time.
    /// </summary>
    private static void GetVideoReferencePostfix(StagTravel __instance) {
        // The as casts give null for an empty field or for one holding another type.
        VideoHandler.NoteTwin(
            _normal!.GetValue(__instance) as CinematicVideoReference,
            _normal30!.GetValue(__instance) as CinematicVideoReference);
        VideoHandler.NoteTwin(
            _children!.GetValue(__instance) as CinematicVideoReference,
            _children30!.GetValue(__instance) as CinematicVideoReference);
    }
}
