/*
 * Holds a key and its Ctrl, Shift and Alt flags as one comparable value. Parse reads the config
 * text and ToString writes it back in the same form, while Down checks live input each frame.
 */
using System;
using UnityEngine;

namespace Stitchwork
{
    /// <summary>
    /// A key with the modifiers held with it, stored in the config as text such as "Ctrl+Shift+F8".
    /// </summary>
    public readonly struct KeyChord : IEquatable<KeyChord>
    {
        public readonly KeyCode Key;
        public readonly bool Ctrl, Shift, Alt;

        public KeyChord(KeyCode key, bool ctrl, bool shift, bool alt) { Key = key; Ctrl = ctrl; Shift = shift; Alt = alt; }

        /// <summary>
        /// Either the left or the right key counts as held. AltGr is not checked here, though
        /// IsModifier lists it.
        /// </summary>
        static bool CtrlHeld => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        static bool AltHeld => Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        public bool HasModifier => Ctrl || Shift || Alt;

        /// <summary>The key went down this frame with exactly its modifiers held.</summary>
        public bool Down => Key != KeyCode.None && Input.GetKeyDown(Key) && Ctrl == CtrlHeld && Shift == ShiftHeld && Alt == AltHeld;

        public static bool IsModifier(KeyCode k) =>
            k is KeyCode.LeftControl or KeyCode.RightControl or KeyCode.LeftShift or KeyCode.RightShift
              or KeyCode.LeftAlt or KeyCode.RightAlt or KeyCode.AltGr;

        /// <summary>The key with whatever modifiers are held now.</summary>
        public static KeyChord WithHeld(KeyCode key) => new KeyChord(key, CtrlHeld, ShiftHeld, AltHeld);

        /// <summary>
        /// Modifiers always come out in the order Ctrl, Shift, Alt, followed by the key's enum
        /// name, so Parse reads the text back.
        /// </summary>
        public override string ToString() => (Ctrl ? "Ctrl+" : "") + (Shift ? "Shift+" : "") + (Alt ? "Alt+" : "") + Key;

        public static KeyChord Parse(string text)
        {
            bool ctrl = false, shift = false, alt = false;
            var key = KeyCode.None;
            // Null reads as empty text, which gives KeyCode.None with no modifiers.
            foreach (var part in (text ?? "").Split('+'))
            {
                var p = part.Trim();
                // Modifier words match in any case. Any other nonempty part is parsed as a KeyCode
                // name, also ignoring case, and a later key part replaces an earlier one.
                if (p.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)) ctrl = true;
                else if (p.Equals("Shift", StringComparison.OrdinalIgnoreCase)) shift = true;
                else if (p.Equals("Alt", StringComparison.OrdinalIgnoreCase)) alt = true;
                else if (p.Length > 0) key = (KeyCode)Enum.Parse(typeof(KeyCode), p, true);
            }
            return new KeyChord(key, ctrl, shift, alt);
        }

        public bool Equals(KeyChord o) => Key == o.Key && Ctrl == o.Ctrl && Shift == o.Shift && Alt == o.Alt;
        public override bool Equals(object obj) => obj is KeyChord o && Equals(o);
        /// <summary>
        /// The low three bits hold Ctrl (4), Shift (2) and Alt (1), with the key code shifted above
        /// them.
        /// </summary>
        public override int GetHashCode() => ((int)Key << 3) | (Ctrl ? 4 : 0) | (Shift ? 2 : 0) | (Alt ? 1 : 0);
    }
}
