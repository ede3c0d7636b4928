/*
 * Tells which of the game's actions a Unity key code already triggers, and reads the keyboard keys
 * bound to the four directions, both from the game's InControl HeroActions. Describe converts a
 * KeyCode with ToMouse or ToKey. It then walks Table's action and name pairs and joins the names
 * of every action whose bindings Uses matches. SilksongMovement turns each direction's single-key
 * bindings back into KeyCodes with ToKeyCode and keeps the first thing that went wrong in
 * Movement.Problem. Both paths read InputHandler.UnsafeInstance and return null while it or its
 * inputActions is missing, so callers must handle null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using InControl;
using TeamCherry.Localization;
using UnityEngine;

namespace Stitchwork.Util
{
    /// <summary>
    /// The game's own key bindings, read from InControl.
    /// </summary>
    internal static class GameKeys
    {
        /// <summary>The game's own name for a key the game already uses, and <c>null</c> for every other.</summary>
        internal static string Describe(KeyCode code)
        {
            // Returning here means SilksongDescribe is never called when GameBridge.IsHK1 is true,
            // and KeyCode.None never names a bound key.
            if (code == KeyCode.None || GameBridge.IsHK1) return null;

            return SilksongDescribe(code);
        }

        /// <summary>The keyboard keys bound to the game's four directions, with what went wrong in reading them.</summary>
        internal sealed class Movement
        {
            /// <summary>
            /// AddKeys fills each list with distinct KeyCodes in the order of the action's
            /// bindings.
            /// </summary>
            public readonly List<KeyCode> Left = new List<KeyCode>();
            public readonly List<KeyCode> Right = new List<KeyCode>();
            public readonly List<KeyCode> Up = new List<KeyCode>();
            public readonly List<KeyCode> Down = new List<KeyCode>();

            /// <summary>What the player should be told when the keys could not be read, <c>null</c> where they could.</summary>
            public string Problem;

            /// <summary>
            /// Yields the lists in the order Left, Right, Up, Down; duplicates are removed only
            /// within one list, so a key bound to two directions comes out twice.
            /// </summary>
            public IEnumerable<KeyCode> All()
            {
                foreach (KeyCode code in Left) yield return code;
                foreach (KeyCode code in Right) yield return code;
                foreach (KeyCode code in Up) yield return code;
                foreach (KeyCode code in Down) yield return code;
            }
        }

        // MethodImplOptions.NoInlining matters: these bodies refer to types of the other game,
        // so they must stay separate calls that run only when that game is loaded.

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string SilksongDescribe(KeyCode code)
        {
            // A missing input handler gives no description rather than an error.
            HeroActions actions = InputHandler.UnsafeInstance != null ? InputHandler.UnsafeInstance.inputActions : null;
            if (actions == null) return null;

            // A mouse code leaves key as Key.None. A keyboard code that ToKey cannot map also
            // gives Key.None and returns null on the next check. For example, KeyCode.Mouse1
            // becomes Mouse.RightButton, and KeyCode.Alpha3 becomes Key.Key3.
            bool isMouse = ToMouse(code, out Mouse mouse);
            Key key = isMouse ? Key.None : ToKey(code, out Key read) ? read : Key.None;
            if (!isMouse && key == Key.None) return null;

            List<string> names = new List<string>();
            // Table's order sets the order of the names in the result. If two actions resolve to
            // the same text, that text is added only once.
            foreach ((PlayerAction action, Func<string> describe) in Table(actions))
            {
                // Skips null actions from Table, so a missing action gives no match instead of an
                // exception in Uses.
                if (action == null || !Uses(action, isMouse, key, mouse)) continue;

                // The name lambda runs only for matching actions, so language lookups happen only
                // for those.
                string name = describe();
                if (!names.Contains(name)) names.Add(name);
            }

            // Two matches, say Jump and Attack on the same key, give their two localized names
            // joined with ", ".
            return names.Count > 0 ? string.Join(", ", names) : null;
        }

        /// <summary>The keys the game's four directions are bound to, <c>null</c> where they are not read.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Movement SilksongMovement()
        {
            // A null Movement means nothing was read at all, which is distinct from a Movement
            // whose Problem is set.
            HeroActions actions = InputHandler.UnsafeInstance != null ? InputHandler.UnsafeInstance.inputActions : null;
            if (actions == null) return null;

            Movement movement = new Movement();
            // The order matters for the message: Problem keeps only the first message, so an issue
            // found in Left hides any found later in Right, Up or Down.
            AddKeys(actions.Left, movement.Left, movement);
            AddKeys(actions.Right, movement.Right, movement);
            AddKeys(actions.Up, movement.Up, movement);
            AddKeys(actions.Down, movement.Down, movement);

            return movement;
        }

        /// <summary>
        /// Only keyboard bindings made of exactly one key are taken. Mouse and other sources are
        /// ignored, and key combinations are skipped without setting a Problem.
        /// </summary>
        private static void AddKeys(PlayerAction action, List<KeyCode> into, Movement m)
        {
            foreach (var source in action.Bindings)
            {
                KeyBindingSource bound = source as KeyBindingSource;
                if (bound == null || bound.Control.IncludeCount != 1) continue;

                Key key = bound.Control.GetInclude(0);
                if (ToKeyCode(key, out KeyCode code))
                {
                    if (!into.Contains(code)) into.Add(code);
                }
                else if (m.Problem == null)
                {
                    // The key is formatted by its InControl enum name. Later unreadable keys leave
                    // this first message in place.
                    m.Problem = string.Format(
                        Loc.T("The game's movement key {0} has no name that Stitchwork can read. Bind another key in the game's controls."),
                        key);
                }
            }

            // The empty-direction message is set only while no earlier message exists. If an
            // earlier direction already set Problem, an empty later direction is not reported on
            // its own.
            if (into.Count == 0 && m.Problem == null)
            {
                m.Problem = Loc.T("One of the four directions has no keyboard key in the game's controls. Camera control moves the camera with those keys.");
            }
        }

        /// <summary>The keyboard key for an InControl key, where it has one.</summary>
        private static bool ToKeyCode(Key key, out KeyCode code)
        {
            code = KeyCode.None;
            // Number-row keys are mapped by offset, e.g. Key.Key5 becomes KeyCode.Alpha0 + 5,
            // which is Alpha5. This relies on both enums listing 0 to 9 in consecutive values.
            if (key >= Key.Key0 && key <= Key.Key9)
            {
                code = (KeyCode)((int)KeyCode.Alpha0 + (key - Key.Key0));

                return true;
            }
            if (key >= Key.Pad0 && key <= Key.Pad9)
            {
                code = (KeyCode)((int)KeyCode.Keypad0 + (key - Key.Pad0));

                return true;
            }

            string name;
            switch (key)
            {
                // These modifier keys get an empty name, so the method returns false. AddKeys then
                // reports them as unreadable instead of guessing a side.
                case Key.Shift:
                case Key.Alt:
                case Key.Command:
                case Key.Control: name = ""; break;
                case Key.PadDivide: name = "KeypadDivide"; break;
                case Key.PadMultiply: name = "KeypadMultiply"; break;
                case Key.PadMinus: name = "KeypadMinus"; break;
                case Key.PadPlus: name = "KeypadPlus"; break;
                case Key.PadEnter: name = "KeypadEnter"; break;
                case Key.PadPeriod: name = "KeypadPeriod"; break;
                case Key.PadEquals: name = "KeypadEquals"; break;
                // Any other key is tried as a KeyCode of the same name, ignoring case.
                default: name = key.ToString(); break;
            }

            // Enum.TryParse also accepts numeric strings, such as the ToString of an undefined Key
            // value. Enum.IsDefined rejects a number that names no KeyCode.
            return name.Length > 0 && Enum.TryParse(name, true, out code) && Enum.IsDefined(typeof(KeyCode), code) && code != KeyCode.None;
        }

        /// <summary>
        /// For a mouse code, only a MouseBindingSource with the same button matches. For a key, any
        /// KeyBindingSource that includes it matches, even when it is only one key of a
        /// combination.
        /// </summary>
        private static bool Uses(PlayerAction action, bool isMouse, Key key, Mouse mouse)
        {
            foreach (var source in action.Bindings)
            {
                if (isMouse)
                {
                    MouseBindingSource bound = source as MouseBindingSource;
                    if (bound != null && bound.Control == mouse) return true;
                    continue;
                }

                KeyBindingSource keyed = source as KeyBindingSource;
                if (keyed == null) continue;

                for (int i = 0; i < keyed.Control.IncludeCount; i++)
                {
                    if (keyed.Control.GetInclude(i) == key) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each action is paired with a deferred name. The first nineteen use the game's own texts
        /// through Game; the last three use this add-on's Loc.T texts.
        /// </summary>
        private static IEnumerable<(PlayerAction action, Func<string> name)> Table(HeroActions a)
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
        /// Looks the key up in the game's "MainMenu" language sheet.
        /// </summary>
        private static string Game(string key) { return Language.Get(key, "MainMenu"); }

        // Unity's key codes and InControl's keys are named differently for the number row and the
        // numeric keypad, so those are mapped by hand.
        private static bool ToKey(KeyCode code, out Key key)
        {
            key = Key.None;
            // KeyCode.Alpha7 maps to Key.Key7 by the same offset arithmetic as ToKeyCode, in
            // reverse.
            if (code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9)
            {
                key = Key.Key0 + ((int)code - (int)KeyCode.Alpha0);

                return true;
            }
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9)
            {
                key = Key.Pad0 + ((int)code - (int)KeyCode.Keypad0);

                return true;
            }

            string name;
            switch (code)
            {
                case KeyCode.KeypadDivide: name = "PadDivide"; break;
                case KeyCode.KeypadMultiply: name = "PadMultiply"; break;
                case KeyCode.KeypadMinus: name = "PadMinus"; break;
                case KeyCode.KeypadPlus: name = "PadPlus"; break;
                case KeyCode.KeypadEnter: name = "PadEnter"; break;
                case KeyCode.KeypadPeriod: name = "PadPeriod"; break;
                case KeyCode.KeypadEquals: name = "PadEquals"; break;
                // Other codes are tried under their Unity name. The parse below is case-sensitive,
                // unlike the one in ToKeyCode.
                default: name = code.ToString(); break;
            }

            // Key.None is rejected so that a parse to None counts as no key.
            return Enum.TryParse(name, out key) && key != Key.None;
        }

        private static bool ToMouse(KeyCode code, out Mouse mouse)
        {
            Mouse m;

            // Only Mouse0 to Mouse6 map to buttons. Any other code gives Mouse.None and false,
            // which sends SilksongDescribe down the keyboard path.
            switch (code)
            {
                case KeyCode.Mouse0: m = Mouse.LeftButton; break;
                case KeyCode.Mouse1: m = Mouse.RightButton; break;
                case KeyCode.Mouse2: m = Mouse.MiddleButton; break;
                case KeyCode.Mouse3: m = Mouse.Button4; break;
                case KeyCode.Mouse4: m = Mouse.Button5; break;
                case KeyCode.Mouse5: m = Mouse.Button6; break;
                case KeyCode.Mouse6: m = Mouse.Button7; break;
                default: m = Mouse.None; break;
            }

            mouse = m;
            return m != Mouse.None;
        }
    }
}
