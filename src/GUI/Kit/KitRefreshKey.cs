/*
 * Keeps a static list of buttons opted in through Mark, which also appends a Ctrl + R hint to each
 * button's tooltip. Pressed detects the chord on the current frame, and Press acts on it. Press
 * drops destroyed buttons and asks the EventSystem which KitPanel lies under the mouse. It then
 * presses the active marked buttons of that panel, or of every panel showing its content when the
 * mouse is over none. It logs the names of the buttons whose PressByKey returned true.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// Ctrl+R presses the widgets that opted in via <see cref="Mark"/>: those of the panel under the
/// cursor, or those of every open panel when the cursor is over none.
/// </summary>
internal static class KitRefreshKey
{
    /// <summary>
    /// Grows with each Mark call and is pruned only of destroyed buttons, at the start of Press.
    /// </summary>
    private static readonly List<KitButton> Marked = new();
    /// <summary>
    /// Reused buffers, cleared before each use, so a key press allocates no new lists for targets
    /// or raycast hits.
    /// </summary>
    private static readonly List<KitButton> Targets = new();
    private static readonly List<RaycastResult> Hits = new();

    /// <summary>
    /// Marks <paramref name="button"/> (returned as-is, for easy chaining) and adds the "Ctrl + R:
    /// Refresh" line to its tooltip. Apply right after the button is built.
    /// </summary>
    internal static KitButton Mark(KitButton button)
    {
        Marked.Add(button);

        // A tooltip already there keeps its text and hints; the refresh hint goes after them.
        KitTip tip = button.GetComponent<KitTip>();
        // Existing hints are copied first so the refresh line comes last; for a button with no
        // tooltip, the text passed is null and the hint list holds only this line.
        var hints = new List<KitHint>();
        if (tip != null && tip.Hints != null) hints.AddRange(tip.Hints);
        hints.Add(new KitHint(Util.Loc.T("Refresh"),
            new[] { KitInput.Key(Util.Loc.T("Ctrl")), KitInput.Plus, KitInput.Key("R") }));
        KitTip.Set(button.gameObject, tip != null ? tip.Text : null, hints.ToArray());
        return button;
    }

    /// <summary>
    /// Ctrl+R (or Cmd+R) pressed this frame with neither Shift, Alt nor AltGr held.
    /// </summary>
    internal static bool Pressed =>
        Input.GetKeyDown(KeyCode.R)
        && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand))
        && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt) && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift)
        && !Input.GetKey(KeyCode.AltGr);

    /// <summary>
    /// Presses the active marked widgets of the panel under the cursor (if there is one), else of any
    /// panel whose content is shown.
    /// </summary>
    internal static void Press()
    {
        // Unity's overloaded == reports destroyed objects as null, so buttons torn down with their
        // panels leave the list here.
        Marked.RemoveAll(b => b == null);

        KitPanel cursorPanel = PanelUnderCursor();
        Targets.Clear();
        foreach (KitButton b in Marked)
        {
            if (!b.isActiveAndEnabled) continue;
            KitPanel panel = b.GetComponentInParent<KitPanel>();
            if (panel == null || !panel.ContentShown) continue;
            // When the mouse is over a panel, buttons elsewhere are skipped; if that panel hides
            // its content, the check above already skipped its own buttons, so nothing is pressed
            // rather than falling back to the open panels.
            if (cursorPanel != null && panel != cursorPanel) continue;
            Targets.Add(b);
        }

        // Targets are gathered before any press, so a press that marks new buttons changes Marked
        // rather than the list being walked; the null check covers a target that an earlier press
        // in the loop destroyed immediately.
        var names = new List<string>();
        foreach (KitButton b in Targets)
        {
            if (b == null) continue;
            if (b.PressByKey()) names.Add(b.name);
        }
        Targets.Clear();
        if (names.Count == 0) return;

        string where = cursorPanel != null ? $"in the panel under the cursor ('{cursorPanel.name}')" : "in the open panels";
        Plugin.Logger.LogDebug($"[KitRefreshKey] Ctrl+R pressed {string.Join(", ", names)} {where}.");
    }

    /// <summary>The panel the mouse is over, or null over free space.</summary>
    private static KitPanel PanelUnderCursor()
    {
        EventSystem es = EventSystem.current;
        if (es == null) return null;

        Hits.Clear();
        // RaycastAll sorts hits front-most first, so the first hit inside a KitPanel picks the
        // topmost panel at the mouse position.
        es.RaycastAll(new PointerEventData(es) { position = Input.mousePosition }, Hits);
        foreach (RaycastResult r in Hits)
        {
            KitPanel panel = r.gameObject.GetComponentInParent<KitPanel>();
            if (panel != null) return panel;
        }
        return null;
    }
}
