/*
 * Harmony patch setup for Silksong: ApplyPatches finds the registry field and the two-parameter
 * static Unload by reflection, then attaches UnloadPrefix so it runs before each Unload call. Any
 * lookup miss or exception only logs a warning and leaves the guard off.
 */
namespace Stitchwork.Handlers;

using System.Linq;
using System.Reflection;
using HarmonyLib;

/// <summary>
/// Prunes destroyed entries from the game's conditional-scene-load registry right before
/// <c>SceneAdditiveLoadConditional.Unload</c> runs (so a stale entry can't throw
/// there). A no-op in Hollow Knight.
/// </summary>
internal static class SceneLoadGuard
{
    /// <summary>
    /// Stays null when the lookup fails or in Hollow Knight, and UnloadPrefix checks for that.
    /// </summary>
    private static FieldInfo _registry;

    public static void ApplyPatches(Harmony harmony)
    {
        if (Util.GameBridge.IsHK1) return;
        try
        {
            _registry = AccessTools.Field(typeof(SceneAdditiveLoadConditional), "_additiveSceneLoads");
            // Only the static Unload overload with two parameters is patched.
            var target = AccessTools.GetDeclaredMethods(typeof(SceneAdditiveLoadConditional))
                .FirstOrDefault(m => m.IsStatic && m.Name == "Unload" && m.GetParameters().Length == 2);
            if (target == null || _registry == null) {
                Plugin.Logger.LogWarning("[SceneLoadGuard] SceneAdditiveLoadConditional.Unload or its registry not found; guard inactive.");
                return;
            }
            harmony.Patch(target, prefix: new HarmonyMethod(typeof(SceneLoadGuard), nameof(UnloadPrefix)));
        }
        catch (System.Exception e) {
            Plugin.Logger.LogWarning($"[SceneLoadGuard] patch failed; guard inactive: {e.Message}");
        }
    }

    private static void UnloadPrefix()
    {
        if (_registry == null) return;
        // Reads the static field fresh on each call. Anything other than a List of this type is
        // left untouched.
        if (_registry.GetValue(null) is not System.Collections.Generic.List<SceneAdditiveLoadConditional> loads) return;
        // Prunes the game's own list in place: [a, null, b] becomes [a, b], and removed is 1.
        int removed = loads.RemoveAll(c => c == null);
        if (removed > 0) Plugin.Logger.LogWarning(
            $"[SceneLoadGuard] removed {removed} destroyed conditional scene loader(s) from the game's registry " +
            "before SceneAdditiveLoadConditional.Unload; the previous transition left them behind.");
    }
}
