/*
 * Builds the small "Redraw HUD" button. A click asks GameBridge to redraw the HUD and logs the
 * reason whenever GameBridge refuses. In every other game, a Gate component on the button polls
 * GameBridge.HudRedrawBlocker four times a second. The Gate enables the button only while no
 * blocker is reported, and adds a hint to the tip while one is.
 */
using Stitchwork.GUI.Kit;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.GUI;

/// <summary>
/// Graphics › Animation's one button: asks the game to redraw its HUD, as
/// when a save loads (<see cref="GameBridge.RedrawHud"/>). In Hollow Knight
/// the button is hidden.
/// </summary>
internal static class HudRedraw
{
    public static KitButton Button(Transform parent)
    {
        var b = KitButton.Create(parent, nameof(HudRedraw), Loc.T("Redraw HUD"), Run,
            KitVariant.Default, KitSize.Small, "refresh", Tip);
        // Only the button that stays active gets a Gate, so a hidden button is never polled.
        if (GameBridge.IsHK1) b.gameObject.SetActive(false);
        else b.gameObject.AddComponent<Gate>();
        return b;
    }

    private static string Tip => Loc.T("The HUD draws in again, as when a save loads. Graphics › Animation then lists its animated parts.");

    private static void Run()
    {
        // A non-null string is the reason the redraw was not sent; null means it went out.
        string? refusal = GameBridge.RedrawHud();
        if (refusal != null)
            Plugin.Logger.LogInfo($"[HUD] Redraw not sent: {refusal}.");
    }

    /// <summary>
    /// Enables the button only while nothing blocks a redraw, polled every
    /// quarter second; the tip is rewritten only when that state changes.
    /// </summary>
    private sealed class Gate : MonoBehaviour
    {
        private const float Every = 0.25f;

        private KitButton _button = null!;
        private float _next;
        /// <summary>
        /// -1 matches neither 1 nor 0, so the first poll always writes both Interactable and the
        /// tip.
        /// </summary>
        private int _open = -1;

        private void Awake() => _button = GetComponent<KitButton>();

        /// <summary>
        /// Setting _next to zero makes the gate poll on the first Update after it is re-enabled,
        /// instead of waiting up to a quarter second.
        /// </summary>
        private void OnEnable() => _next = 0f;

        private void Update()
        {
            // Unscaled time keeps the polling going while the game is paused or slowed; a poll at
            // 1.10 s sets the next one for 1.35 s.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Every;

            // The state is stored as 1 for open and 0 for blocked, so it can be compared with
            // _open's starting value of -1.
            int now = GameBridge.HudRedrawBlocker() == null ? 1 : 0;
            if (now == _open) return;
            _open = now;
            _button.Interactable = now == 1;
            KitTip.Set(gameObject, now == 1 ? Tip
                : Tip + "\n" + Loc.T("It works in a room while the HUD shows."));
        }
    }
}
