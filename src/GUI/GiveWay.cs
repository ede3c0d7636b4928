/*
 * Decides which other mod's interface, if any, currently takes precedence over Stitchwork's
 * hotkeys. It builds the localised line that explains a refused press and picks where that line is
 * drawn. HotkeyController reads To on each poll, and when To is not null it passes that name to
 * RefusedLine and PlaceFor. The file also holds a Harmony prefix on the game's
 * InputHandler.SetCursorVisible. While Plugin.CursorWanted is set, that prefix forces the cursor
 * visible and lets the UI manager's input module take mouse input. The only shared state is a
 * static flag that silences repeat explanations of Architect's edit key.
 */
using HarmonyLib;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.GUI;

/// <summary>
/// Which other panel currently takes precedence over Stitchwork's hotkeys,
/// and the line that tells the player why a hotkey was refused.
/// </summary>
internal static class GiveWay
{
    /// <summary>
    /// These two names are both returned by To and used as case labels in RefusedLine; the other
    /// mod names are plain literals that must be spelled the same in To, RefusedLine and PlaceFor.
    /// </summary>
    internal const string FullDump = "FullDump";
    internal const string ArchitectSharer = "ArchitectSharer";

    /// <summary>
    /// Which panel is showing instead of Stitchwork, asked of each one's own
    /// notion of open; <c>null</c> when none is.
    /// </summary>
    internal static string To => SceneTraverser.IsTraversing ? FullDump
        : ArchitectBridge.IsEditing ? "Architect"
        : ArchitectBridge.SharerOpen ? ArchitectSharer
        : DebugModBridge.PanelsShown ? "DebugMod"
        : FsmMasterBridge.OverlayShown ? "FsmMaster"
        : Plugin.Config.GiveWayToUnityExplorer && UnityExplorerBridge.MenuShown ? "UnityExplorer"
        : BenchwarpBridge.MenuShown ? "Benchwarp"
        : null;

    /// <summary>
    /// The line said when `mod` is full and `key` was pressed.
    /// <para>
    /// For Architect's edit mode, a press of Architect's own edit key is
    /// explained only once; later presses of that key get no line.
    /// </para>
    /// </summary>
    internal static string? RefusedLine(string mod, KeyCode key)
    {
        // Benchwarp has no case of its own; it reaches default, and so would any name not matched
        // above.
        switch (mod)
        {
            case FullDump:
                return string.Format(
                    Loc.T("The full dump is running. Hold {0} to cancel it, or wait for it to end."),
                    SceneTraverser.CancelKeyName);
            case "Architect":
                // Only the edit key is silenced after its first explanation, and any other
                // Stitchwork key pressed during edit mode gets the line every time. On the first
                // edit-key press the flag is false, so it is set and the line is returned. On the
                // second press null comes back, and HotkeyController shows no toast.
                if (ArchitectBridge.UsesEditKey(key))
                {
                    if (_architectExplained)
                        return null;
                    _architectExplained = true;
                }
                // If Architect does not report its key's name, a generic localised phrase fills
                // {0}.
                return string.Format(
                    Loc.T("Architect's edit mode is on. Leave it with {0}, then press the key again."),
                    ArchitectBridge.EditKeyName ?? Loc.T("Architect's edit key"));
            case ArchitectSharer:
                return Loc.T("Architect's level sharer is open. Close it, then press the key again.");
            case "DebugMod":
                return Loc.T("DebugMod's panels are open. Hide them with DebugMod's toggle key, then press the key again.");
            case "FsmMaster":
                return Loc.T("FsmMaster's overlay is open. Hide it with FsmMaster's toggle key, then press the key again.");
            case "UnityExplorer":
                // The mod's display name comes from the bridge; when no toggle key name is known,
                // a localised fallback fills {1}.
                return string.Format(
                    Loc.T("{0}'s menu is open. Hide it with {1}, then press the key again."),
                    UnityExplorerBridge.Name,
                    (UnityExplorerBridge.ToggleKeyName ?? Loc.T("its toggle key")));
            default:
                return Loc.T("Benchwarp's menu shows while the game is paused. Resume the game, then press the key again.");
        }
    }

    /// <summary>
    /// Where a refusal line is drawn: Architect's at the top right, every
    /// other one at the bottom centre.
    /// </summary>
    internal static ReloadToast.Place PlaceFor(string mod)
        => mod == "Architect" ? ReloadToast.Place.TopRight : ReloadToast.Place.BottomCentre;

    /// <summary>
    /// This flag is static and is only ever set to true here, so the one-time explanation lasts as
    /// long as the class stays loaded.
    /// </summary>
    private static bool _architectExplained;
}

/// <summary>
/// Keeps the game's cursor visible while Stitchwork wants the pointer, and
/// lets the game's input module accept mouse input then.
/// </summary>
[HarmonyPatch]
internal static class SetCursorVisiblePatch
{
    [HarmonyPatch(typeof(InputHandler), nameof(InputHandler.SetCursorVisible))]
    [HarmonyPrefix]
    private static void Prefix(ref bool value)
    {
        // When Stitchwork does not want the pointer, the game's own value passes through
        // unchanged.
        if (!Plugin.CursorWanted) return;
        // Writing to the ref argument means the original method gets true even when the game asked
        // to hide the cursor.
        value = true;

        // Only the two listed exception types are caught, and any other exception still leaves the
        // prefix. The value is already true before the try, so the cursor stays visible whichever
        // way this block ends.
        try
        {
            var ui = UIManager.instance;
            // The null checks cover the time before the UIManager or its input module exists.
            if (ui != null && ui.inputModule != null) ui.inputModule.allowMouseInput = true;
        }
        catch (System.Exception e) when (e is System.MemberAccessException or System.TypeLoadException)
        {
            // This game's UIManager lacks the member; the cursor is still
            // answered visible.
        }
    }
}
