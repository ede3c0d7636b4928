/*
 * Adds a Harmony prefix to the game's static two-parameter SceneAdditiveLoadConditional.Unload
 * that strips destroyed entries from the private _additiveSceneLoads list before the original
 * walks it. Both are found by reflection; if either is missing or patching throws, a warning is
 * logged and the guard stays off. Nothing is patched on HK1.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace Stitchwork.Handlers;

/// Prunes destroyed conditional scene loaders before the game unloads its additive scenes.
///
/// SceneAdditiveLoadConditional.Unload walks a static registry and reads c.gameObject.scene.name
/// with no destroyed-object check. Any conditional loader the game destroyed without
/// unregistering then throws there. The registry is cleaned by a prefix just before that walk,
/// the one point the dangling entries matter.
internal static class SceneLoadGuard
{
    private static FieldInfo _registry;

    public static void ApplyPatches(Harmony harmony)
    {
        if (Stitchwork.Util.GameBridge.IsHK1) {
            return;
        }
        try {
            _registry = AccessTools.Field(
                typeof(SceneAdditiveLoadConditional), "_additiveSceneLoads");
            MethodInfo unload = AccessTools
                .GetDeclaredMethods(typeof(SceneAdditiveLoadConditional))
                .FirstOrDefault(m =>
                    m.IsStatic && m.Name == "Unload" && m.GetParameters().Length == 2);
            if (unload == null || _registry == null) {
                Plugin.Logger.LogWarning(
                    "[SceneLoadGuard] SceneAdditiveLoadConditional.Unload or its registry " +
                    "not found; guard inactive.");
                return;
            }
            harmony.Patch(
                unload,
                prefix: new HarmonyMethod(typeof(SceneLoadGuard), nameof(UnloadPrefix)));
        } catch (System.Exception e) {
            Plugin.Logger.LogWarning($"[SceneLoadGuard] patch failed; guard inactive: {e.Message}");
        }
    }

    private static void UnloadPrefix()
    {
        if (_registry == null) {
            return;
        }
        // A null value or any other field type leaves the registry untouched.
        if (_registry.GetValue(null) is not List<SceneAdditiveLoadConditional> registry) {
            return;
        }
        // Unity's overloaded equality makes destroyed loaders still held in the list match, as
        // well as true nulls.
        int removed = registry.RemoveAll(c => c == null);
        if (removed > 0) {
            Plugin.Logger.LogWarning(
                $"[SceneLoadGuard] removed {removed} destroyed conditional scene loader(s) from the game's registry " +
                "before SceneAdditiveLoadConditional.Unload; the previous transition left them behind.");
        }
    }
}
