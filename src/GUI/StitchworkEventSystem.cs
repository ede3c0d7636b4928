/*
 * A Unity EventSystem that brings its focus back in line with the application's when it is
 * re-enabled, and forces navigation events off every frame before the base update runs. OnEnable
 * calls the base first and Update calls it last, so Unity's normal event handling still runs
 * around these additions.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Stitchwork.GUI;

/// <summary>
/// Stitchwork's own EventSystem. It takes the application's focus again when
/// it wakes up, and keeps its navigation events off.
/// </summary>
internal sealed class StitchworkEventSystem : EventSystem
{
    protected override void OnEnable()
    {
        base.OnEnable();
        // isFocused is this EventSystem's own record of focus; when it already matches the
        // application's, there is nothing to bring back in line.
        if (isFocused == Application.isFocused) return;

        // The application's focus changed while this EventSystem was disabled.
        Plugin.Logger.LogInfo(
            $"[FabricUI] Stitchwork's EventSystem woke with focus {isFocused}; it takes the game's focus " +
            $"({Application.isFocused}) again.");
        OnApplicationFocus(Application.isFocused);
    }

    // Navigation is switched back off every frame, and the first time it
    // happens a warning is logged.
    private bool _navWarned;
    protected override void Update()
    {
        if (sendNavigationEvents)
        {
            // Clearing the flag before base.Update means navigation stays off for the whole of
            // this frame's processing.
            sendNavigationEvents = false;
            if (!_navWarned)
            {
                // The flag is never set back to false, so each instance warns once however often
                // navigation is turned back on.
                _navWarned = true;
                Plugin.Logger.LogWarning(
                    "[FabricUI] Something turned on navigation in Stitchwork's EventSystem; it is off again. " +
                    "A selected slider would otherwise move on a controller axis.");
            }
        }

        base.Update();
    }
}
