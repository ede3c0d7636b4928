// The kit's text field: Unity's InputField with its own undo/redo stack, Ctrl and Alt shortcuts its owner can claim, and a bare right click that ends
// editing.
//
// Typed characters and deletions are grouped into runs on the undo stack. A run is broken by a pause, by a caret move, or by the first character typed after
// a space, so Ctrl+Z steps back a word at a time. Edits made through SetAsEdit go on the stack by themselves.
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// Extends InputField. The undo state lives in per-field lists, while key handling comes from a
    /// Harmony prefix and postfix on InputField.KeyPressed. These bracket each key the stock code
    /// handles, so the postfix can compare the text before and after.
    /// </summary>
    internal sealed class KitInputField : InputField
    {
        /// <summary>
        /// Exposes the protected generator, which KitTextArea uses to find line positions.
        /// </summary>
        public TextGenerator FullTextGenerator
        {
            get { return cachedInputTextGenerator; }
        }

        /// <summary>
        /// The Shift state of the Ctrl/Cmd chord being offered. It is set just before Chord is
        /// called, so a handler can read it during that call.
        /// </summary>
        public static bool ChordShift { get; private set; }
        // Asked for Ctrl/Cmd shortcuts; returning true swallows the key.
        public Func<KeyCode, bool> Chord;
        // Asked for Alt shortcuts without Ctrl/Cmd; returning true swallows the key.
        public Func<KeyCode, bool> AltChord;
        /// <summary>
        /// The undo stack holds at most 100 steps; when it goes over, the oldest step is dropped.
        /// </summary>
        private const int MaxSteps = 100;
        private const float JoinSeconds = 1.5f;

        /// <summary>
        /// Each list holds whole-text snapshots with their selection. The last element is the top
        /// of the stack.
        /// </summary>
        private readonly List<Step> _undo = new List<Step>();
        private readonly List<Step> _redo = new List<Step>();
        private string _known;             // the text as this field last left it. Anything else landing in it is not this field's edit, and leaves nothing to undo.
        private EditKind _lastKind;
        /// <summary>
        /// The time, caret-after position and whitespace state of the last recorded keystroke.
        /// Record uses them to decide whether the next keystroke joins its run.
        /// </summary>
        private float _lastAt;
        private int _lastCaret;
        private bool _lastSpace;
        private enum EditKind { Other, Typing, Deleting }

        private readonly struct Step
        {
            public readonly string Text;
            public readonly int Anchor;
            public readonly int Focus;
            public Step(string text, int anchor, int focus) { Text = text; Anchor = anchor; Focus = focus; }
        }

        /// <summary>
        /// KeyPressed is found by name. If it is absent, nothing is patched, kit fields keep the
        /// stock key handling and a warning is logged.
        /// </summary>
        internal static void ApplyPatches(Harmony harmony)
        {
            var keyPressed = AccessTools.Method(typeof(InputField), "KeyPressed");
            if (keyPressed == null)
            {
                Plugin.Logger.LogWarning("[Kit] InputField.KeyPressed not found: Esc still ends an edit in a text field.");
                return;
            }
            harmony.Patch(keyPressed, prefix: new HarmonyMethod(typeof(KitInputField), nameof(KeyPressedPrefix)), postfix: new HarmonyMethod(typeof(KitInputField), nameof(KeyPressedPostfix)));
        }

        /// <summary>
        /// Returning false skips the stock KeyPressed, and a __result of Continue keeps the field
        /// editing. Plain InputFields pass through untouched.
        /// </summary>
        private static bool KeyPressedPrefix(InputField __instance, Event evt, ref EditState __result)
        {
            var field = __instance as KitInputField;
            if (field == null || evt == null)
            {
                return true;
            }
            // Cleared first, so a field left over from an earlier key is never recorded for this
            // one.
            _keyField = null;
            field.ForgetIfTextSet();
            // Esc never ends an edit in a kit field.
            bool swallowed = evt.keyCode == KeyCode.Escape;

            if (!swallowed && field.Chord != null)
            {
                if (evt.control || evt.command)
                {
                    if (!evt.alt)
                    {
                        ChordShift = evt.shift;
                        // A key event without a key code is asked by its character instead.
                        swallowed = evt.keyCode == 0 ? char.IsControl(evt.character) : field.Chord(evt.keyCode);
                    }
                }
            }

            if (!swallowed && field.AltChord != null && evt.alt && !evt.control && !evt.command)
            {
                // Alt without Ctrl/Cmd works the same way. With no key code, a digit character is
                // swallowed without asking AltChord.
                swallowed = evt.keyCode == 0 ? char.IsDigit(evt.character) : field.AltChord(evt.keyCode);
            }

            if (!swallowed)
            {
                swallowed = field.UndoChord(evt);
            }
            if (!swallowed)
            {
                // The key goes to the stock handler. The postfix gets the field and its state from
                // before the key.
                _keyField = field;
                _keyBefore = field.Now();
                return true;
            }
            __result = EditState.Continue;
            return false;
        }

        private static void KeyPressedPostfix(InputField __instance, Event evt)
        {
            // Only the field the prefix let through is recorded; a swallowed key leaves _keyField
            // null.
            if (_keyField == null || _keyField != __instance)
            {
                return;
            }
            var field = _keyField;
            _keyField = null;
            field.Record(_keyBefore, evt);
        }

        // Set when the prefix decided to leave the key to the game, so the postfix can tell whether the text changed because of it.
        private static KitInputField _keyField;
        private static Step _keyBefore;

        private Step Now()
        {
            return new Step(text, selectionAnchorPosition, selectionFocusPosition);
        }

        private void ForgetIfTextSet()
        {
            // Compared by value. A text that differs from _known was set from outside, so the
            // stacks no longer match it and are cleared.
            if (_known == text)
            {
                return;
            }
            _undo.Clear();
            _redo.Clear();
            _known = text;
            _lastKind = EditKind.Other;
        }

        // An edit that is not keystroke by keystroke, such as a paste or deleting the selection. It goes on the stack by itself.
        public void SetAsEdit(string value, int caretBefore)
        {
            SetAsEdit(value, caretBefore, caretBefore);
        }

        /// <summary>
        /// Pushes the current text, with the given selection, as the step to return to. It then
        /// drops redo and assigns the new text. _lastKind becomes Other, so the next keystroke
        /// cannot join this step.
        /// </summary>
        public void SetAsEdit(string value, int anchorBefore, int focusBefore)
        {
            ForgetIfTextSet();
            _undo.Add(new Step(text, anchorBefore, focusBefore));
            if (_undo.Count > MaxSteps)
            {
                _undo.RemoveAt(0);
            }
            _redo.Clear();
            text = value;
            _known = text;
            _lastKind = EditKind.Other;
        }

        // Ctrl+Z undoes; Ctrl+Shift+Z and Ctrl+Y redo. The chord is swallowed even when there is nothing to do.
        private bool UndoChord(Event evt)
        {
            if ((!evt.control && !evt.command) || evt.alt)
            {
                return false;
            }
            // Ctrl+Shift+Z and Ctrl+Y redo. Ctrl+Shift+Y is neither and returns false below, so it
            // goes to the other handlers.
            bool redo = (evt.keyCode == KeyCode.Z && evt.shift) || (evt.keyCode == KeyCode.Y && !evt.shift);
            if (!redo && evt.keyCode != KeyCode.Z)
            {
                return false;
            }

            // A read-only field has nothing to undo.
            if (readOnly)
            {
                return true;
            }

            // Ctrl+Z while an IME is still composing belongs to the composition, not to this stack.
            if (Input.compositionString.Length > 0)
            {
                return true;
            }

            var from = redo ? _redo : _undo;
            var to = redo ? _undo : _redo;
            if (from.Count == 0)
            {
                return true;
            }
            // The current state goes onto the opposite list before the restore, so an undo
            // followed by a redo returns to the same text and selection.
            to.Add(Now());
            var step = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            text = step.Text;
            selectionAnchorPosition = step.Anchor;
            selectionFocusPosition = step.Focus;
            // Keeping _known current stops ForgetIfTextSet from treating the restore as an outside
            // change.
            _known = text;
            _lastKind = EditKind.Other;
            return true;
        }

        private void Record(Step before, Event evt)
        {
            string now = text;
            if (now == before.Text)
            {
                // A caret movement still breaks the run of typed characters, so ctrl+Z after moving away does not jump back to before the typing.
                if (before.Anchor != selectionAnchorPosition || before.Focus != selectionFocusPosition)
                {
                    _lastKind = EditKind.Other;
                }
                return;
            }

            var kind = KindOf(before, now, evt);
            float now2 = UnityEngine.Time.unscaledTime;
            // A key joins the current run only if it continues the same kind within 1.5 seconds,
            // starting where the last key left the caret. For example, typing "ab cd" quickly: 'a'
            // pushes "", 'b' and ' ' join, 'c' is the first after a space and pushes "ab ", and
            // 'd' joins. Ctrl+Z then gives "ab ", then "".
            bool joins = kind != EditKind.Other && kind == _lastKind && (now2 - _lastAt) < JoinSeconds
                && before.Focus == _lastCaret && _undo.Count > 0
                && !(kind == EditKind.Typing && _lastSpace && !char.IsWhiteSpace(evt.character));
            if (!joins)
            {
                // When the key joins, the top step already holds the state from before the run, so
                // nothing is pushed.
                _undo.Add(before);
                if (_undo.Count > MaxSteps)
                {
                    _undo.RemoveAt(0);
                }
            }
            _redo.Clear();
            _known = text;
            _lastKind = kind;
            _lastAt = now2;
            _lastCaret = selectionFocusPosition;
            _lastSpace = kind == EditKind.Typing && char.IsWhiteSpace(evt.character);
        }

        private static EditKind KindOf(Step before, string now, Event evt)
        {
            // Any edit over a selection is Other, so it always stands as a step of its own.
            if (before.Anchor != before.Focus)
            {
                return EditKind.Other;
            }
            // For example, Backspace removing one character gives delta -1 and is Deleting. A
            // one-character change made with Ctrl held, or by Enter, is Other.
            int delta = now.Length - before.Text.Length;
            if ((evt.keyCode == KeyCode.Backspace || evt.keyCode == KeyCode.Delete) && delta == -1)
            {
                return EditKind.Deleting;
            }
            if (delta == 1 && !evt.control && !evt.command && evt.character != 0
                && evt.character != '\n' && evt.character != '\r')
            {
                return EditKind.Typing;
            }
            return EditKind.Other;
        }


        // A bare right click while the field is focused ends the edit and clears the selection from the event system.
        private void Update()
        {
            if (!isFocused || !Input.GetMouseButtonDown(1))
            {
                return;
            }
            KitRightClick.Take();
            DeactivateInputField();
            var sel = EventSystem.current;
            if (sel != null && sel.currentSelectedGameObject == gameObject)
            {
                sel.SetSelectedGameObject(null);
            }
        }
    }
}
