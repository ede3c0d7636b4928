/*
 * Per-frame driver for TextInterface: lists, chord and live state update every frame, while the
 * full Tick runs at most once per unscaled second.
 */
namespace Stitchwork.GUI.Pillars;

using Stitchwork.GUI.Kit;
using Stitchwork.Util;
using UnityEngine;

internal sealed class TextInterfaceDriver : KitPanelDriver
{
    private float _next;

    /// <summary>
    /// Resetting to zero lets the first Update after enabling run Tick at once.
    /// </summary>
    private void OnEnable() => _next = 0;

    private void OnDisable()
    {
        TextInterface.CloseLists();
        KitPanel panel = GetComponentInParent<KitPanel>(true);
        // A parent panel that is still active but rolled skips publishing.
        if (panel != null && panel.gameObject.activeInHierarchy && panel.Rolled)
            return;
        Loc.Publish();
    }

    private void Update()
    {
        if (ContentHidden)
            return;
        TextInterface.TickLists();
        TextInterface.TickChord();
        TextInterface.TickLive();
        if (Time.unscaledTime < _next)
            return;
        _next = Time.unscaledTime + 1f;
        TextInterface.Tick();
    }
}
