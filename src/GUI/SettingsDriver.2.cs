using Stitchwork.GUI.Kit;

namespace Stitchwork.GUI;

/// <summary>
/// Ticks the Settings window while its content is shown.
/// </summary>
internal sealed class SettingsDriver : KitPanelDriver
{
    private void Update()
    {
        // Returning here keeps hidden content from being ticked each frame.
        if (ContentHidden)
            return;
        SettingsWindow.Tick();
    }
}
