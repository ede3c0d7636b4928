using Stitchwork.GUI.Kit;
using UnityEngine;

namespace Stitchwork.GUI.Pillars;

/// <summary>Keeps the editor current: the pack list and save key tick every frame,
/// and the editor itself refreshes twice a second. Closing the panel closes the pack list.</summary>
internal sealed class TextEditorDriver : KitPanelDriver
{
    private float _next;
    private void OnEnable() { _next = 0f; }

    private void OnDisable() { TextPanels.ClosePackList(); }

    private void Update()
    {
        if (ContentHidden) return;
        TextPanels.TickPackList();
        TextPanels.TickSaveKey();
        // The pack list and save key tick above this gate; unscaled time keeps the half-second
        // refresh running while the game is paused.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.5f;
        TextPanels.RefreshEditor();
    }
}
