/*
 * Updates the settings window once per frame, but only while this panel driver's content is not
 * hidden.
 */
using Stitchwork.GUI.Kit;
using Stitchwork.Util;

namespace Stitchwork.GUI;

/// <summary>
/// Drives the settings window: ticks it every frame while its content is shown.
/// </summary>
internal sealed class SettingsDriver : KitPanelDriver
{
    private void Update()
    {
        if (ContentHidden) return;
        SettingsWindow.Tick();
    }
}
