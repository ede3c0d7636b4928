/*
 * Runs Stitchwork's hotkey handling for one frame as a chain of gates. Each gate can end the poll
 * before any action fires: a focused text field, key-binding capture, an open or just-closed
 * dialog, another mod's interface (through GiveWay), tagged text panels, and a hidden interface.
 * Refused presses are reported to UiDiagnostics, and only the other-mod gate also shows a toast to
 * the player. Pick mode, camera tracking and cursor teleport are polled before the
 * hidden-interface gate, so they keep working while the interface is hidden. Only when every gate
 * passes do the configured keys toggle windows and DevHub tabs.
 */
using Stitchwork.GUI.Kit;
using Stitchwork.GUI.Pillars;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.GUI;

internal static class HotkeyController
{
    internal static void Poll()
    {
        // Hotkeys step aside while a text field has the focus.
        if (GUIHelper.IsTextFieldFocused)
        {
            // This is the only gate that passes true as the second argument; every other refusal
            // passes false.
            if (AnyStitchworkHotkeyDown()) UiDiagnostics.KeyIgnored("a text field has the focus", true);
            return;
        }

        // While a key binding is being captured, and in the frame it was
        // bound, the press must not fire the action it was just bound to.
        if (KitKeyCapture.Listening || KitKeyCapture.BoundFrame == UnityEngine.Time.frameCount) return;

        // An open dialog, or one that has just closed, still takes the keys.
        if (KitDialog.Open || KitDialog.Swallowing)
        {
            if (AnyStitchworkHotkeyDown()) UiDiagnostics.KeyIgnored(
                KitDialog.Open ? "a dialog is open" : "a closed dialog still takes the keys", false);
            return;
        }

        // Another mod's panel is ahead of Stitchwork: refuse the press and
        // tell the player which panel it met.
        string? full = GiveWay.To;
        if (full != null)
        {
            KeyCode px = PressedStitchworkKey();
            // default is KeyCode.None, so holding a key, or pressing one that is not a Stitchwork
            // key, while another panel is ahead produces neither a diagnostic nor a toast.
            if (px != default)
            {
                // The diagnostic is logged for every refused press, even when RefusedLine returns
                // null for a repeated Architect edit key.
                UiDiagnostics.KeyIgnored($"{full}'s interface", false);

                var line = GiveWay.RefusedLine(full, px);
                if (line is not null) ReloadToast.ShowRefused(line, GiveWay.PlaceFor(full));
            }
            // The poll returns whether or not a key was pressed, so nothing below runs while
            // another mod's panel is ahead.
            return;
        }

        // When TextPanels reports its tag key as handled, the rest of this frame's hotkeys are
        // skipped.
        if (TextPanels.TagKeyDown()) return;

        FrameSections.Mark(4);
        WorldPickMode.Update();
        FrameSections.Mark(15);
        // pickOn is read after WorldPickMode.Update, and both the cancel check and the enter check
        // below use this one value. Because of that, the pick key toggles pick mode. If pick mode
        // is on, the press counts as a Stitchwork hotkey and cancels it, and !pickOn keeps it from
        // entering again in the same frame.
        bool pickOn = WorldPickMode.Active;
        CameraTracker.PollKeys();
        CursorTeleport.Poll();

        // This gate sits after the pick, camera and cursor polls, so those still run while the
        // interface is hidden.
        if (FabricUI.Hidden)
        {
            if (AnyStitchworkHotkeyDown()) UiDiagnostics.KeyIgnored("the interface is hidden", false);
            return;
        }

        // Any Stitchwork hotkey ends pick mode.
        if (pickOn && AnyStitchworkHotkeyDown()) WorldPickMode.Cancel("Stitchwork hotkey");
        if (!pickOn && UnityEngine.Input.GetKeyDown(Plugin.Config.WorldPickKey))
            WorldPickMode.Enter(WorldPickMode.Preset.Any);

        SceneTraverser.PollStart();
        if (UnityEngine.Input.GetKeyDown(Plugin.Config.ShowPackManagerKey)) CanvasPackManager.Toggle();
        if (UnityEngine.Input.GetKeyDown(Plugin.Config.ShowSettingsKey)) SettingsWindow.Toggle();
        // DevHub tabs are addressed by index, 0 to 5, in the order dashboard, graphics, text,
        // video, audio, performance.
        if (UnityEngine.Input.GetKeyDown(Plugin.Config.DevHubDashboardKey)) DevHub.ToggleAt(0);
        if (UnityEngine.Input.GetKeyDown(Plugin.Config.DevHubGraphicsKey)) DevHub.ToggleAt(1);
        if (UnityEngine.Input.GetKeyDown(Plugin.Config.DevHubTextKey)) DevHub.ToggleAt(2);
        if (UnityEngine.Input.GetKeyDown(Plugin.Config.DevHubVideoKey)) DevHub.ToggleAt(3);
        if (UnityEngine.Input.GetKeyDown(Plugin.Config.DevHubAudioKey)) DevHub.ToggleAt(4);
        if (UnityEngine.Input.GetKeyDown(Plugin.Config.DevHubPerformanceKey)) DevHub.ToggleAt(5);

        // Refresh the panel currently showing.
        if (KitRefreshKey.Pressed) KitRefreshKey.Press();
    }

    /// <summary>
    /// This shares PressedStitchworkKey's list, so the gates, the refusal toast and the pick-mode
    /// cancel all look at the same set of keys.
    /// </summary>
    private static bool AnyStitchworkHotkeyDown()
        => PressedStitchworkKey() != default;

    /// <summary>The Stitchwork key pressed this frame, so the refusal line
    /// can say which one it was; <c>default</c> when none was.</summary>
    private static KeyCode PressedStitchworkKey()
    {
        // The order of the chain decides which key is reported when several go down in the same
        // frame; if the settings key and the pick key are pressed together, the settings key is
        // the one named.
        var c = Plugin.Config;
        return Input.GetKeyDown(c.ShowPackManagerKey) ? c.ShowPackManagerKey
            : Input.GetKeyDown(c.ShowSettingsKey) ? c.ShowSettingsKey
            : Input.GetKeyDown(c.DevHubDashboardKey) ? c.DevHubDashboardKey
            : Input.GetKeyDown(c.DevHubGraphicsKey) ? c.DevHubGraphicsKey
            : Input.GetKeyDown(c.DevHubTextKey) ? c.DevHubTextKey
            : Input.GetKeyDown(c.DevHubVideoKey) ? c.DevHubVideoKey
            : Input.GetKeyDown(c.DevHubAudioKey) ? c.DevHubAudioKey
            : Input.GetKeyDown(c.DevHubPerformanceKey) ? c.DevHubPerformanceKey
            : Input.GetKeyDown(c.WorldPickKey) ? c.WorldPickKey
            : Input.GetKeyDown(c.FullDumpKey) ? c.FullDumpKey
            : default;
    }
}
