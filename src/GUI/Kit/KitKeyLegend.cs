namespace Stitchwork.GUI.Kit;

using Stitchwork.Util;
using UnityEngine;

/// <summary>
/// A key as words and as a controller glyph. One reading of a key serves
/// the key maker and the key list alike, so their two columns always agree.
/// </summary>
public readonly struct KitKeyLegend
{
    /// <summary>
    /// Always set for a real key. Glyph and Badge may be null.
    /// </summary>
    public readonly string Text;
    public readonly string Glyph;
    public readonly string Badge;

    public KitKeyLegend(string text, string glyph = null, string badge = null)
    { Text = text; Glyph = glyph; Badge = badge; }
}

/// <summary>
/// The words a key is spelt in, shared by every surface that names a key.
/// </summary>
public static class KitKeys
{
    /// <summary>
    /// How a key is drawn: its instrument as the glyph, its digit as the
    /// badge. Null for <see cref="KeyCode.None"/>, which keeps its sign.
    /// The extra mouse buttons carry no glyph of their own, so <c>mouse-left</c>
    /// stands in with their number as the badge.
    /// </summary>
    public static KitKeyLegend? Legend(KeyCode k)
    {
        if (k == KeyCode.None) return null;
        switch (k)
        {
            case KeyCode.Mouse0: return new KitKeyLegend(Loc.T("LMB"), "mouse-left");
            case KeyCode.Mouse1: return new KitKeyLegend(Loc.T("RMB"), "mouse-right");
            case KeyCode.Mouse2: return new KitKeyLegend(Loc.T("MMB"), "mouse-wheel");
        }
        // Mouse3 to Mouse6 are numbered as buttons counted from 1. Mouse3 gives "M4" with badge
        // "4", and Mouse6 gives "M7".
        if (k >= KeyCode.Mouse3 && k <= KeyCode.Mouse6)
        {
            string n = (k - KeyCode.Mouse3 + 4).ToString();
            return new KitKeyLegend("M" + n, "mouse-left", n);
        }
        return new KitKeyLegend(Text(k));
    }

    /// <summary>
    /// The words a key is spelt in; empty for no key.
    /// </summary>
    public static string Name(KeyCode k)
    {
        var l = Legend(k);
        return l?.Text ?? "";
    }

    /// <summary>The keyboard keys' own words.</summary>
    private static string Text(KeyCode k)
    {
        // Alpha0 is 48 and Keypad0 is 256, so Alpha7 gives "7" and Keypad3 gives "Num3".
        if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) return ((int)k - 48).ToString();
        if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return "Num" + ((int)k - 256);
        // Letters and F-keys are already short enough as their enum names.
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
            // Return and KeypadEnter read alike, as do Pause and Break, and Print and SysReq.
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
            case KeyCode.Print: case KeyCode.SysReq: return Loc.T("PrtSc");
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
        // Any key not named above falls back to its enum name.
        var name = k.ToString();
        int i = name.IndexOf("Button", System.StringComparison.Ordinal);
        // Joystick buttons keep only the button number: "Joystick1Button5" gives "Pad5", the same
        // as "Joystick2Button5".
        if (name.StartsWith("Joystick", System.StringComparison.Ordinal) && i > 0)
            return "Pad" + name.Substring(i + 6);
        // Names longer than five characters keep four and an ellipsis, so "Numlock" gives "Numl…".
        // Five or fewer stay whole.
        return name.Length > 5 ? name.Substring(0, 4) + "…" : name;
    }
}
