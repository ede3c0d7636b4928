using System;
using System.Collections.Generic;
using InControl;
using UnityEngine;
using Language = TeamCherry.Localization.Language;

namespace Stitchwork.Util
{
    /// <summary>The names the player's controls <em>actually</em> have, where that is known.
    ///
    /// Unity gives no way to map a bare KeyCode back to InControl Key names, so we ask the
    /// game: find the actions that use this key and speak their localised names
    /// ("Jump, Attack"). Where the real binding isn't known — HK1 — return null.</summary>
    internal static class GameKeys
    {
        /// <summary>The names of the game actions bound to this key, or null.</summary>
        internal static string Describe(KeyCode code)
        {
            // None and HK1 both yield null; nothing below runs for them.
            if (code == KeyCode.None || GameBridge.IsHK1) return null;
            // Silksong-only: HeroActions, Key/Mouse bindings and Language.
            return SilksongDescribe(code);
        }

        // Silksong-only body of Describe — noinlined so the vanilla HK1 path returns
        // before the Silksong-only types are resolved.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string SilksongDescribe(KeyCode code)
        {
            // With no input handler yet there are no bindings to read, so the answer is null,
            // never an empty string.
            var a = InputHandler.UnsafeInstance != null ? InputHandler.UnsafeInstance.inputActions : null;
            if (a == null) return null;

            // Mouse is tested first, and key stays default and unread for a mouse button. A code
            // that is neither a mouse button nor a Key gives null.
            bool isMouse = ToMouse(code, out var mouse);
            Key key = default;
            if (!isMouse && !ToKey(code, out key)) return null;

            var names = new List<string>();
            // Names come out in Table order, and name() is only called for actions that actually
            // use the key.
            foreach (var (action, name) in Table(a))
            {
                if (action == null || !Uses(action, isMouse, key, mouse)) continue;
                var n = name();
                // Duplicates are dropped by their localised text, so two actions that share a name
                // appear once.
                if (!names.Contains(n)) names.Add(n);
            }
            // Two matches join as "A, B"; no match gives null.
            return names.Count > 0 ? string.Join(", ", names) : null;
        }

        // Does ANY binding of this action — not just the first, which may be the
        // defaults — mention the key.
        private static bool Uses(PlayerAction action, bool isMouse, Key key, Mouse mouse)
        {
            foreach (var b in action.Bindings)
            {
                if (isMouse)
                {
                    // A mouse code only ever matches mouse bindings; key bindings are skipped for
                    // it.
                    var m = b as MouseBindingSource;
                    if (m != null && m.Control == mouse) return true;
                    continue;
                }
                var ks = b as KeyBindingSource;
                if (ks == null) continue;
                // Exact member of the combination, never a superset.
                for (int i = 0; i < ks.Control.IncludeCount; i++)
                    if (ks.Control.GetInclude(i) == key) return true;
            }
            return false;
        }

        // The localised NAME of each single action a key can be bound to.
        private static IEnumerable<(PlayerAction, Func<string>)> Table(HeroActions a)
        {
            yield return (a.Jump, () => Game("BUTTON_JUMP"));
            yield return (a.Attack, () => Game("BUTTON_ATTACK"));
            yield return (a.Dash, () => Game("BUTTON_DASH"));
            yield return (a.SuperDash, () => Game("BUTTON_SUPER_DASH"));
            yield return (a.Cast, () => Game("BUTTON_CAST"));
            yield return (a.DreamNail, () => Game("BUTTON_DREAM_NAIL"));
            yield return (a.QuickMap, () => Game("BUTTON_MAP"));
            yield return (a.QuickCast, () => Game("BUTTON_QCAST"));
            yield return (a.Taunt, () => Game("BUTTON_TAUNT"));
            yield return (a.OpenInventory, () => Game("BUTTON_INVENTORY"));
            yield return (a.OpenInventoryMap, () => Game("BUTTON_INVENTORY_MAP"));
            yield return (a.OpenInventoryJournal, () => Game("BUTTON_INVENTORY_JOURNAL"));
            yield return (a.OpenInventoryTools, () => Game("BUTTON_INVENTORY_TOOLS"));
            yield return (a.OpenInventoryQuests, () => Game("BUTTON_INVENTORY_QUESTS"));
            yield return (a.Up, () => Game("BUTTON_UP"));
            yield return (a.Down, () => Game("BUTTON_DOWN"));
            yield return (a.Left, () => Game("BUTTON_LEFT"));
            yield return (a.Right, () => Game("BUTTON_RIGHT"));
            yield return (a.Pause, () => Game("BUTTON_PAUSE"));
            yield return (a.MenuSubmit, () => Loc.T("Confirm in menus"));
            yield return (a.PaneLeft, () => Loc.T("Previous inventory pane"));
            yield return (a.PaneRight, () => Loc.T("Next inventory pane"));
        }

        /// <summary>
        /// Every game-side action name is read from the MainMenu sheet.
        /// </summary>
        private static string Game(string key) => Language.Get(key, "MainMenu");

        private static bool ToKey(KeyCode code, out Key k)
        {
            k = default;
            // Relies on Key0..Key9 and Pad0..Pad9 being consecutive in Key: Alpha7 gives Key0 + 7,
            // Keypad2 gives Pad0 + 2.
            if (code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9) { k = (Key)((int)Key.Key0 + (code - KeyCode.Alpha0)); return true; }
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9) { k = (Key)((int)Key.Pad0 + (code - KeyCode.Keypad0)); return true; }
            // Keypad KeyCodes are named Pad… in InControl.
            string name = code switch
            {
                KeyCode.KeypadDivide => "PadDivide",
                KeyCode.KeypadMultiply => "PadMultiply",
                KeyCode.KeypadMinus => "PadMinus",
                KeyCode.KeypadPlus => "PadPlus",
                KeyCode.KeypadEnter => "PadEnter",
                KeyCode.KeypadPeriod => "PadPeriod",
                KeyCode.KeypadEquals => "PadEquals",
                _ => code.ToString(),
            };
            // A name that parses to Key.None counts as a failure too, so it never matches a
            // binding.
            return Enum.TryParse(name, out k) && k != Key.None;
        }

        private static bool ToMouse(KeyCode code, out Mouse m)
        {
            // Unity counts mouse buttons from 0 and the extra buttons here from 4, so Mouse3 is
            // Button4 and Mouse6 is Button7.
            m = code switch
            {
                KeyCode.Mouse0 => Mouse.LeftButton,
                KeyCode.Mouse1 => Mouse.RightButton,
                KeyCode.Mouse2 => Mouse.MiddleButton,
                KeyCode.Mouse3 => Mouse.Button4,
                KeyCode.Mouse4 => Mouse.Button5,
                KeyCode.Mouse5 => Mouse.Button6,
                KeyCode.Mouse6 => Mouse.Button7,
                _ => Mouse.None,
            };
            return m != Mouse.None;
        }
    }
}
