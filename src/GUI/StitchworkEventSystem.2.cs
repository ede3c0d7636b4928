using UnityEngine;
using UnityEngine.EventSystems;

namespace Stitchwork.GUI
{
    /// <summary>
    /// An <see cref="EventSystem"/> that settles the shared UI's navigation flags: navigation events
    /// stay off, and the focus state is brought in line with the application's when it is enabled.
    /// </summary>
    internal sealed class StitchworkEventSystem : EventSystem
    {
        private bool _navWarned;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Enabling can happen while the application's focus differs from the stored state,
            // which would otherwise stay stale until the next focus change.
            if (isFocused != Application.isFocused)
                OnApplicationFocus(Application.isFocused);
        }

        protected override void Update()
        {
            // Navigation is forced off every frame before base.Update, so a flag set elsewhere
            // never reaches this frame's event processing. The warning is logged once per
            // instance.
            if (sendNavigationEvents)
            {
                sendNavigationEvents = false;

                if (!_navWarned)
                {
                    _navWarned = true;
                    Plugin.Logger.LogWarning("[FabricUI] Something turned on navigation in Stitchwork's EventSystem; it is off again. A selected slider would otherwise move on a controller axis.");
                }
            }

            base.Update();
        }
    }
}
