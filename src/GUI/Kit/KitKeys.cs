/*
 * Turns a key code into the short label and optional icon name that the key capture draws, and a
 * chord into text such as "Ctrl+Shift+F". Legend gives the mouse buttons glyphs and sends every
 * other key to Text. Text tries digit and letter ranges, then a table of fixed labels, then a
 * joystick pattern, then a shortened enum name. Name reads only the text part, so a spelled-out
 * name never carries a glyph.
 */
using System;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.GUI.Kit;

// What a key looks like as a legend: a text, and optionally a glyph and a badge drawn on it.
internal readonly struct KitKeyLegend
{
    /// <summary>
    /// The label shown when no glyph is drawn, and the one used in every spelled-out name.
    /// </summary>
    public readonly string Text;
    // Null when there is no glyph, and the text is the only way to say which key this is.
    public readonly string Glyph;
    // The number drawn on a shared glyph, for the extra mouse buttons.
    public readonly string Badge;

    public KitKeyLegend(string text, string glyph = null, string badge = null)
    {
        Text = text; Glyph = glyph; Badge = badge;
    }
}

// The short legend for a keycode.
internal static class KitKeys
{
    // Null only for the empty slot.
    public static KitKeyLegend? Legend(KeyCode k)
    {
        if (k == KeyCode.None) return null;
        switch (k)
        {
            case KeyCode.Mouse0: return new KitKeyLegend(Loc.T("LMB"), "mouse-left");
            case KeyCode.Mouse1: return new KitKeyLegend(Loc.T("RMB"), "mouse-right");
            case KeyCode.Mouse2: return new KitKeyLegend(Loc.T("MMB"), "mouse-wheel");
        }
        // One glyph for the extra buttons, with the number carried on top of it. These are numbered from 4.
        if (k >= KeyCode.Mouse3 && k <= KeyCode.Mouse6)
        {
            // Mouse3 gives "4" and Mouse6 gives "7", so Mouse4 reads "M5" with a 5 on the icon.
            var n = (k - KeyCode.Mouse3 + 4).ToString();
            return new KitKeyLegend($"M{n}", "mouse-left", n);
        }
        return new KitKeyLegend(Text(k));
    }

    // Never null: an empty string for the empty slot.
    public static string Name(KeyCode k) => Legend(k)?.Text ?? "";
    /// <summary>
    /// Modifiers always come in Ctrl, Shift, Alt order, so Alt and Ctrl on F5 read "Ctrl+Alt+F5";
    /// an unbound key prints nothing even if modifiers are set.
    /// </summary>
    public static string Name(KeyChord c) => c.Key == KeyCode.None ? "" : (c.Ctrl ? Loc.T("Ctrl") + "+" : "") + (c.Shift ? Loc.T("Shift") + "+" : "") + (c.Alt ? Loc.T("Alt") + "+" : "") + Name(c.Key);

    private static string Text(KeyCode k)
    {
        // Top-row and keypad digits ("0".."9", "Num5").
        if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return ((int)k - (int)KeyCode.Alpha0).ToString();
        if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return "Num" + ((int)k - (int)KeyCode.Keypad0);
        // Letters and F1 to F15 already have short enum names such as "Q" or "F12".
        if (k >= KeyCode.A && k <= KeyCode.Z) return k.ToString();
        if (k >= KeyCode.F1 && k <= KeyCode.F15) return k.ToString();
        switch (k)
        {
            case KeyCode.KeypadPlus: return "Num+";
            case KeyCode.KeypadMinus: return "Num-";
            case KeyCode.KeypadMultiply: return "Num*";
            case KeyCode.KeypadDivide: return "Num/";
            case KeyCode.KeypadPeriod: return "Num.";
            case KeyCode.KeypadEquals: return "Num=";
            // Both Enter keys share one label, as do Pause and Break, and SysReq and Print, below.
            case KeyCode.Return: case KeyCode.KeypadEnter: return Loc.T("Enter");
            case KeyCode.Space: return Loc.T("Space");
            case KeyCode.Backspace: return Loc.T("Bksp");
            case KeyCode.Tab: return Loc.T("Tab");
            case KeyCode.Escape: return Loc.T("Esc");
            case KeyCode.CapsLock: return Loc.T("Caps");
            case KeyCode.PageUp: return Loc.T("PgUp");
            case KeyCode.PageDown: return Loc.T("PgDn");
            case KeyCode.Insert: return Loc.T("Ins");
            case KeyCode.Delete: return Loc.T("Del");
            case KeyCode.Home: return Loc.T("Home");
            case KeyCode.End: return Loc.T("End");
            case KeyCode.Pause: case KeyCode.Break: return Loc.T("Pause@key", "Pause");
            case KeyCode.SysReq: case KeyCode.Print: return Loc.T("PrtSc");
            case KeyCode.ScrollLock: return Loc.T("ScrLk");
            case KeyCode.LeftShift: return Loc.T("LShft");
            case KeyCode.RightShift: return Loc.T("RShft");
            case KeyCode.LeftControl: return Loc.T("LCtrl");
            case KeyCode.RightControl: return Loc.T("RCtrl");
            case KeyCode.LeftAlt: return Loc.T("LAlt");
            case KeyCode.RightAlt: return Loc.T("RAlt");
            case KeyCode.UpArrow: return "↑";
            case KeyCode.DownArrow: return "↓";
            case KeyCode.LeftArrow: return "←";
            case KeyCode.RightArrow: return "→";
            case KeyCode.Backslash: return "\\";
            case KeyCode.Slash: return "/";
            case KeyCode.LeftBracket: return "[";
            case KeyCode.RightBracket: return "]";
            case KeyCode.Semicolon: return ";";
            case KeyCode.Quote: return "'";
            case KeyCode.Comma: return ",";
            case KeyCode.Period: return ".";
            case KeyCode.Minus: return "-";
            case KeyCode.Equals: return "=";
            case KeyCode.BackQuote: return "`";
        }
        var s = k.ToString();
        int btn = s.IndexOf("Button", StringComparison.Ordinal);
        // "JoystickButton12" has Button at index 8, so the text after it is "12" and the label is
        // "Pad12". For a numbered joystick such as "Joystick2Button3", only the button number "3"
        // is kept.
        if (s.StartsWith("Joystick", StringComparison.Ordinal) && btn > 0) return "Pad" + s.Substring(btn + 6);
        // Any other name longer than five characters keeps its first four and an ellipsis, so
        // "Numlock" becomes "Numl…", while a five-letter name such as "Clear" stays whole.
        return s.Length > 5 ? s.Substring(0, 4) + "…" : s;
    }
}
