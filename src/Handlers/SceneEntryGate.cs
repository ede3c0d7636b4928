/*
 * Holds each scene entry until ReloadCoordinator's reloads drain, by taking over the game's
 * memory-clear coroutine. When a transition's activation completes and RoomMustWait is true, the
 * load's unload and collect plan is saved, IsUnloadAssetsRequired is forced, and a one-shot flag
 * is armed. The TryClearMemory postfix then swaps the returned coroutine for one that runs the
 * saved plan, stops the hero's body simulating, and yields a frame at a time while HoldRoom
 * returns true. Nothing is patched on HK1.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.Handlers;

/// Holds the game's scene entry for the duration of an apply.
///
/// The game's TryClearMemory coroutine is wrapped so that, after the game's own
/// memory clear, the room waits out its reloads; the room never appears ahead of them.
internal static class SceneEntryGate
{
    /// Armed in ActivationComplete when the room must wait; the next TryClearMemory
    /// is wrapped.
    private static bool _holdNextClear;
    /// What SceneLoad planned for the scene being held.
    private static bool _clearWanted;
    private static bool _collectWanted;

    public static void ApplyPatches(Harmony harmony)
    {
        if (GameBridge.IsHK1) {
            return;
        }
        SilksongPatches(harmony);
    }

    private static void SilksongPatches(Harmony harmony)
    {
        MethodInfo clear = AccessTools.Method(typeof(SceneLoad), "TryClearMemory");
        if (clear == null) {
            Plugin.Logger.LogWarning(
                "[SceneEntry] SceneLoad.TryClearMemory not found; a room shows before its reloads end.");
            return;
        }
        harmony.Patch(
            clear,
            postfix: new HarmonyMethod(typeof(SceneEntryGate), nameof(ClearPostfix)));
        GameManager.SceneTransitionBegan += (load) => {
            load.ActivationComplete += () => {
                if (!ReloadCoordinator.RoomMustWait) {
                    return;
                }
                // Remember what the game planned, then force the clear path so the
                // wrapped coroutine runs for this transition.
                _clearWanted = load.IsUnloadAssetsRequired;
                _collectWanted = load.IsGarbageCollectRequired;
                _holdNextClear = true;
                load.IsUnloadAssetsRequired = true;
            };
        };
    }

    /// The coroutine keeps the game's own ordering (unload and Clear before the
    /// activation it gates), and the room waits out its reloads at the end.
    private static void ClearPostfix(ref IEnumerator __result)
    {
        if (!_holdNextClear) {
            return;
        }
        // Cleared before wrapping so only the one coroutine armed by this transition is held.
        _holdNextClear = false;
        __result = ClearThenWait(__result);
    }

    private static IEnumerator ClearThenWait(IEnumerator clear)
    {
        // Run the clear the game planned; otherwise at least its collect.
        if (_clearWanted || SceneLoad.IsClearMemoryRequired()) {
            yield return clear;
        } else if (_collectWanted) {
            // The plan was a collect and nothing else.
            GCManager.Collect();
        }
        // The hero's body stops simulating while the room waits out its reloads and
        // gets its previous state back afterwards.
        HeroController hero = GameBridge.Hero;
        Rigidbody2D body = hero == null ? null : hero.Body;
        // The prior simulated state is captured so a body already stopped stays stopped after the
        // hold.
        bool simulated = body != null && body.simulated;
        if (body != null) {
            body.simulated = false;
        }
        // HoldRoom's first call always returns true, so an armed room waits at least one frame.
        while (ReloadCoordinator.HoldRoom()) {
            yield return null;
        }
        if (body != null) {
            body.simulated = simulated;
        }
    }
}
