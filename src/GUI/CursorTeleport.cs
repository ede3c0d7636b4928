/*
 * Moves the hero to the clicked point when a left click lands while an Alt key is held in a
 * playing scene. Poll first asks InterfaceUnderCursor whether the click is on Stitchwork's own
 * controls, then asks SilksongMove to check the hero and game state and place the hero. Both
 * return null on success or a reason, which Poll logs. The static Hits list is shared across calls
 * and is cleared before each raycast.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Stitchwork.GUI
{
    // Teleport by clicking in the game: while an Alt key is held and a scene is being played,
    // a left click puts the hero on the clicked point, followed by a reset of the velocity.
    //
    // The point is found where the ray through the cursor crosses the plane at the depth of the
    // hero.
    //
    // Refused: over the World Pick controls, the camera plate and Stitchwork's own interface;
    // while paused, during a room change, and while the hero is dead or respawning.
    internal static class CursorTeleport
    {
        /// <summary>
        /// False when GameBridge.IsHK1 is set, the config is missing, TeleportToCursor is off, no
        /// Alt key is held, the scene is not a game scene, or a text field has focus.
        /// </summary>
        internal static bool Aiming
        {
            get
            {
                StitchworkConfig c = Plugin.Config;
                if (GameBridge.IsHK1 || c == null || !c.TeleportToCursor) return false;
                if (!Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt)) return false;
                return GameBridge.IsInGameScene && !GUIHelper.IsTextFieldFocused;
            }
        }

        // Teleports when the left button has just been pressed while aiming.
        internal static void Poll()
        {
            // GetMouseButtonDown is true only on the frame of the press, so holding the button
            // does not repeat the move.
            if (GameBridge.IsHK1 || !Input.GetMouseButtonDown(0) || !Aiming) return;

            // SilksongMove runs only when InterfaceUnderCursor returns null, and a null from both
            // means the hero was moved.
            string refused = InterfaceUnderCursor() ?? SilksongMove();
            if (refused != null)
                Plugin.Logger.LogInfo("[Teleport] Not moved: " + refused + ".");
        }

        // Checked first, so that a click on Stitchwork's own controls never teleports.
        private static string InterfaceUnderCursor()
        {
            Vector2 screen = Input.mousePosition;
            if (WorldPickMode.Active && PickOverlay.Covers(screen))
                return "the cursor is over the controls of World Pick";
            if (TrackingPlate.Covers(screen))
                return "the cursor is over the camera plate";
            EventSystem current = EventSystem.current;
            // Without an EventSystem no interface hit can be found, so the click is allowed.
            if (current == null) return null;

            Hits.Clear();
            var eventData = new PointerEventData(current) { position = Input.mousePosition };
            current.RaycastAll(eventData, Hits);
            Transform canvas = FabricUI.RootCanvas.transform;
            foreach (RaycastResult hit in Hits)
            {
                GameObject go = hit.gameObject;
                // IsChildOf also matches the root canvas itself, and hits on interface outside
                // that canvas do not block the move.
                if (go != null && go.transform.IsChildOf(canvas))
                    return "the cursor is over Stitchwork's interface ('" + go.name + "')";
            }
            return null;
        }

        /// <summary>
        /// NoInlining keeps this body, with its game types, out of Poll, so they are resolved only
        /// when it is first called, which happens only when GameBridge.IsHK1 is false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string SilksongMove()
        {
            HeroController hero = GameBridge.Hero;
            GameManager gameManager = GameBridge.GameManagerOrNull;
            if (hero == null || gameManager == null) return "this scene has no hero";

            if (gameManager.isPaused) return "the game is paused";
            // Any transition state other than WAITING_TO_TRANSITION counts as a room change.
            if (hero.transitionState != GlobalEnums.HeroTransitionState.WAITING_TO_TRANSITION)
                return "the room changes";
            HeroControllerStates state = hero.cState;
            if (state.dead || state.hazardDeath || state.hazardRespawning)
                return "the hero is dead or respawns";

            Camera camera = Camera.main;
            if (camera == null) return "no camera draws the room";
            Vector3 screen = Input.mousePosition;
            // 'pixelRect' because it takes the rectangle of the viewport in its render target.
            if (!camera.pixelRect.Contains(screen)) return "the cursor is outside the picture";

            // The ray through the cursor is crossed with the plane at the depth of the hero.
            Vector3 heroPosition = hero.transform.position;
            Ray ray = camera.ScreenPointToRay(screen);
            // A ray nearly parallel to the hero's plane would give a huge or undefined distance.
            if (Mathf.Abs(ray.direction.z) < 1e-05f) return "the camera does not look at the room";
            // Example: origin z −10, hero z 0, direction (0, 0.6, 0.8) gives 10 / 0.8 = 12.5, so
            // the point is (0, 7.5, 0).
            float distance = (heroPosition.z - ray.origin.z) / ray.direction.z;
            if (distance <= 0f) return "the hero is behind the camera";
            Vector3 point = ray.origin + ray.direction * distance;
            // Setting z exactly removes rounding error from the intersection.
            point.z = heroPosition.z;

            // The velocity is cleared before the move. The body position is set only when there is
            // a body, and the transform in every case.
            hero.ResetVelocity();
            Rigidbody2D body = hero.Body;
            if (body != null) body.position = point;
            hero.transform.position = point;

            string scene = gameManager.sceneName;
            Plugin.Logger.LogInfo($"[Teleport] '{scene}': ({heroPosition.x:F1}, {heroPosition.y:F1}) to ({point.x:F1}, {point.y:F1})" +
                (CameraTracker.InUse ? ", camera in use." : "."));
            return null;
        }

        private static readonly List<RaycastResult> Hits = new List<RaycastResult>();
    }
}
