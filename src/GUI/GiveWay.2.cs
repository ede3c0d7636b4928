using HarmonyLib;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.GUI
{
    /// <summary>
    /// The deference rules of the HUD hotkeys: <see cref="To"/> names the foreign interface the chord goes
    /// to instead, and <see cref="RefusedLine"/> phrases the little note shown when one wins its key.
    /// </summary>
    internal static class GiveWay
    {
        internal const string FullDump = nameof(FullDump);

        private static bool _architectExplained;

        /// <summary>
        /// What foreign interface is up right now and owns the hotkeys, or null when Stitchwork owns them.
        /// </summary>
        internal static string To
        {
            get
            {
                // The order decides which interface is named when several are up. The full dump
                // comes first, and UnityExplorer only counts when the config allows it.
                if (SceneTraverser.IsTraversing) return FullDump;
                if (ArchitectBridge.IsEditing) return "Architect";
                if (DebugModBridge.PanelsShown) return "DebugMod";
                if (FsmMasterBridge.OverlayShown) return "FsmMaster";
                if (Plugin.Config.GiveWayToUnityExplorer && UnityExplorerBridge.MenuShown) return "UnityExplorer";
                if (BenchwarpBridge.MenuShown) return "Benchwarp";
                return null;
            }
        }

        /// <summary>
        /// The note for a chord Stitchwork does not take. Null for Architect's edit key once that note has
        /// been shown.
        /// </summary>
        internal static string RefusedLine(string mod, KeyCode key)
        {
            switch (mod)
            {
                case FullDump: return string.Format(Loc.T("The full dump is running. Hold {0} to cancel it, or wait for it to end."), SceneTraverser.CancelKeyName);
                case "Architect":
                    if (ArchitectBridge.UsesEditKey(key))
                    {
                        // The note for Architect's edit key shows only once while the game runs,
                        // because the flag is static and never reset. Later presses get no note,
                        // but other keys still get theirs.
                        if (_architectExplained) return null;

                        _architectExplained = true;
                    }
                    return string.Format(Loc.T("Architect's edit mode is on. Leave it with {0}, then press the key again."), ArchitectBridge.EditKeyName ?? Loc.T("Architect's edit key"));
                case "DebugMod": return Loc.T("DebugMod's panels are open. Hide them with DebugMod's toggle key, then press the key again.");
                case "FsmMaster": return Loc.T("FsmMaster's overlay is open. Hide it with FsmMaster's toggle key, then press the key again.");
                case "UnityExplorer": return string.Format(Loc.T("{0}'s menu is open. Hide it with {1}, then press the key again."), UnityExplorerBridge.Name, UnityExplorerBridge.ToggleKeyName ?? Loc.T("its toggle key"));
                // Any name not matched above, Benchwarp included, gets this note.
                default: return Loc.T("Benchwarp's menu shows while the game is paused. Resume the game, then press the key again.");
            }
        }

        internal static ReloadToast.Place PlaceFor(string mod)
            => mod == "Architect" ? ReloadToast.Place.TopRight : ReloadToast.Place.BottomCentre;
    }

    /// <summary>
    /// While Stitchwork's interface is up, or a pick waits for a click, keep the cursor visible whatever the
    /// game asks for, and let the game's input module take mouse input.
    /// </summary>
    [HarmonyPatch]
    internal static class SetCursorVisiblePatch
    {
        [HarmonyPatch(typeof(InputHandler), "SetCursorVisible")]
        [HarmonyPrefix]
        private static void Prefix(ref bool value)
        {
            // Otherwise the game's requested value passes through unchanged.
            if (!Plugin.StitchworkUiOpen && !WorldPickMode.Active) return;

            value = true;
            // Only these two exception kinds are swallowed. The cursor then stays forced visible
            // even when the input module cannot be reached.
            try
            {
                UIManager im = UIManager.instance;
                if (im != null && im.inputModule != null) im.inputModule.allowMouseInput = true;
            }
            catch (System.Exception ex) when (ex is System.MemberAccessException || ex is System.TypeLoadException) { }
        }
    }

    /// <summary>
    /// Polls the toolbar's hotkeys, once per frame. A focused text field, a key capture, an open dialog
    /// or a foreign interface that owns the keys gates them.
    /// </summary>
    internal static class HotkeyController
    {
        internal static void Poll()
        {
            if (GUIHelper.IsTextFieldFocused)
            {
                if (AnyStitchworkHotkeyDown()) UiDiagnostics.KeyIgnored("a text field has the focus", true);
                return;
            }

            // On the frame a capture binds a key, that same press must not also fire the hotkey it
            // was just bound to. No note is logged here.
            if (KitKeyCapture.Listening || KitKeyCapture.BoundFrame == UnityEngine.Time.frameCount) return;

            if (KitDialog.Open || KitDialog.Swallowing)
            {
                if (AnyStitchworkHotkeyDown()) UiDiagnostics.KeyIgnored(KitDialog.Open ? "a dialog is open" : "a closed dialog still takes the keys", false);
                return;
            }

            // This check comes before WorldPickMode.Update, so a pick in progress is not advanced
            // while another interface owns the keys.
            if (GiveWay.To is string foreign)
            {
                // PressedStitchworkKey returns 0 when no hotkey is down. The type pattern always
                // matches, so the comparison with 0 is the real test.
                if (PressedStitchworkKey() is KeyCode key && key != 0)
                {
                    UiDiagnostics.KeyIgnored(foreign + "'s interface", false);

                    if (GiveWay.RefusedLine(foreign, key) is string refused) ReloadToast.ShowRefused(refused, GiveWay.PlaceFor(foreign));
                }
                return;
            }

            FrameSections.Mark(FrameSections.Input);

            WorldPickMode.Update();
            FrameSections.Mark(FrameSections.StateMachines);

            // The state is read before any cancel. A press of the pick key that cancels a pick
            // therefore does not enter a new one in the same frame.
            bool pickActive = WorldPickMode.Active;

            if (pickActive && AnyStitchworkHotkeyDown())
                WorldPickMode.Cancel("Stitchwork hotkey");

            if (!pickActive && Input.GetKeyDown(Plugin.Config.WorldPickKey)) WorldPickMode.Enter(WorldPickMode.Preset.Any);

            SceneTraverser.PollStart();

            if (Input.GetKeyDown(Plugin.Config.ShowPackManagerKey)) CanvasPackManager.Toggle();
            if (Input.GetKeyDown(Plugin.Config.ShowSettingsKey)) SettingsWindow.Toggle();
            if (Input.GetKeyDown(Plugin.Config.DevHubDashboardKey)) DevHub.ToggleAt(DevHub.Dashboard);
            if (Input.GetKeyDown(Plugin.Config.DevHubGraphicsKey)) DevHub.ToggleAt(DevHub.Graphics);
            if (Input.GetKeyDown(Plugin.Config.DevHubTextKey)) DevHub.ToggleAt(DevHub.Text);
            if (Input.GetKeyDown(Plugin.Config.DevHubVideoKey)) DevHub.ToggleAt(DevHub.Video);
            if (Input.GetKeyDown(Plugin.Config.DevHubAudioKey)) DevHub.ToggleAt(DevHub.Audio);
            if (Input.GetKeyDown(Plugin.Config.DevHubPerformanceKey)) DevHub.ToggleAt(DevHub.Performance);
        }

        private static bool AnyStitchworkHotkeyDown()
            => PressedStitchworkKey() != 0;

        private static KeyCode PressedStitchworkKey()
        {
            StitchworkConfig config = Plugin.Config;
            KeyCode key;

            // The first match wins, so if two settings share a key, the earlier one is reported.
            // The pick and full-dump keys are included so they are gated here too.
            if (Input.GetKeyDown(key = config.ShowPackManagerKey)) return key;
            if (Input.GetKeyDown(key = config.ShowSettingsKey)) return key;
            if (Input.GetKeyDown(key = config.DevHubDashboardKey)) return key;
            if (Input.GetKeyDown(key = config.DevHubGraphicsKey)) return key;
            if (Input.GetKeyDown(key = config.DevHubTextKey)) return key;
            if (Input.GetKeyDown(key = config.DevHubVideoKey)) return key;
            if (Input.GetKeyDown(key = config.DevHubAudioKey)) return key;
            if (Input.GetKeyDown(key = config.DevHubPerformanceKey)) return key;
            if (Input.GetKeyDown(key = config.WorldPickKey)) return key;
            if (Input.GetKeyDown(key = config.FullDumpKey)) return key;
            return 0;
        }
    }

    /// <summary>
    /// A button that redraws the HUD as a save load does.
    /// </summary>
    internal static class HudRedraw
    {
        /// <summary>The redraw button: hidden on HK1, and greyed out while the game reports a redraw
        /// could not go through.
        /// </summary>
        public static Kit.KitButton Button(Transform parent)
        {
            Kit.KitButton button = Kit.KitButton.Create(parent, nameof(HudRedraw), Loc.T("Redraw HUD"),
                Run, Kit.KitVariant.Default, Kit.KitSize.Small, "refresh", Tip);

            // On HK1 no Gate is added, so the hidden button is never polled.
            if (GameBridge.IsHK1) button.gameObject.SetActive(false);
            else button.gameObject.AddComponent<Gate>();
            return button;
        }

        private static string Tip
            => Loc.T("The HUD draws in again, as when a save loads. Graphics › Animation then lists its animated parts.");

        private static void Run()
        {
            if (GameBridge.RedrawHud() is string blocker) Plugin.Logger.LogInfo($"[HUD] Redraw not sent: {blocker}.");
        }

        /// <summary>
        /// Whether a press could succeed, checked four times a second: the button is greyed out and its
        /// tip explains why while <c>HudRedrawBlocker</c> names a blocker.
        /// </summary>
        private sealed class Gate : MonoBehaviour
        {
            private const float Every = 0.25f;

            private Kit.KitButton _button;
            private float _next;
            /// <summary>
            /// It starts at -1, so the first check always applies the interactable state and the
            /// tip.
            /// </summary>
            private int _open = -1;

            private void Awake() => _button = GetComponent<Kit.KitButton>();

            /// <summary>
            /// Re-enabling checks at once, not after the remaining interval.
            /// </summary>
            private void OnEnable() => _next = 0;

            private void Update()
            {
                // Unscaled time keeps the check running while the game is paused. With Every at
                // 0.25 s, that is four checks a second.
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + Every;

                int open = GameBridge.HudRedrawBlocker() == null ? 1 : 0;
                if (open == _open) return;

                _open = open;
                _button.Interactable = open != 0;
                Kit.KitTip.Set(gameObject, open != 0 ? Tip : Tip + "\n" + Loc.T("It works in a room while the HUD shows."));
            }
        }
    }
}
