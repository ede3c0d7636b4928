/*
 * Refreshes the recent text list at most four times a second, and only while the panel's content
 * is shown.
 */
using Stitchwork.GUI.Kit;
using UnityEngine;

namespace Stitchwork.GUI.Pillars;

/// <summary>Keeps the recent text list current.</summary>
internal sealed class TextRecentDriver : KitPanelDriver
{
    private float _next;
    /// <summary>
    /// Zeroing the timer makes the first visible frame after enabling refresh at once.
    /// </summary>
    private void OnEnable() { _next = 0f; }

    private void Update()
    {
        if (ContentHidden || Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 0.25f;
        TextPanels.RefreshRecent();
    }
}
