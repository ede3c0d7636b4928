/*
 * Protects rich-text tags from a later formatting pass by replacing their angle brackets with two
 * Unicode noncharacters, and puts the brackets back afterwards. Hide walks the line from each '<'
 * to the next '>', takes the name after an optional '/' up to '=' or a space, and carries the tag
 * only if IsFormatTag accepts that name. Restore is a plain two-character replace.
 */
using System;
using System.Text;

namespace Stitchwork.Util;

// Formatting tags in a line of text: Hide swaps the angle brackets of known rich-text tags for U+FDD0 and U+FDD1,
// so the game's own format pass leaves them alone, and Restore turns them back into '<' and '>'.
internal static class DialogueTagRules
{
    internal const char Open = '\uFDD0';
    internal const char Close = '\uFDD1';

    // The rich-text tag names a pair may carry
    private static readonly System.Collections.Generic.HashSet<string> _names =
        new(StringComparer.Ordinal)
        {
            "b", "i", "u", "s", "sub", "sup", "size", "color", "alpha", "cspace", "mspace", "voffset",
            "uppercase", "lowercase", "smallcaps", "allcaps", "font-weight", "align", "indent",
            "line-indent", "line-height", "space", "pos", "width", "margin", "margin-left", "margin-right",
            "nobr", "noparse", "font"
        };

    // A formatting tag's name: a known one, written all in lower case or all in upper case
    internal static bool IsFormatTag(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;

        var lower = name.ToLowerInvariant();
        // Mixed case is refused even for a known name: "b" and "B" pass, "Color" does not.
        return name == lower || name == name.ToUpperInvariant() ? _names.Contains(lower) : false;
    }

    // The build-time half: every known tag in a raw line, argument and all, carried between the two substitute
    // characters; kept counts the tags carried, and a line with none comes back as it was
    internal static string Hide(string text, out int kept)
    {
        kept = 0;
        if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text;

        var sb = new StringBuilder(text.Length);
        var start = 0;
        while (start < text.Length)
        {
            var open = text.IndexOf('<', start);
            var close = open < 0 ? -1 : text.IndexOf('>', open + 1);
            // An unclosed '<' ends the scan; the rest of the line from start on is appended after
            // the loop.
            if (close < 0) break;
            sb.Append(text, start, open - start);
            var inner = text.IndexOf('<', open + 1, close - open - 1);
            if (inner >= 0)
            {
                // the earlier '<' is literal text; the scan goes on from the later one
                sb.Append(text, open, inner - open);
                start = inner;
                continue;
            }
            // Example: "<size=40>big</size>" yields the name "size" twice, so kept is 2 and each
            // tag's inner text, "size=40" and "/size", ends up between U+FDD0 and U+FDD1.
            var skip = open + 1;
            if (text[skip] == '/') skip++;
            var end = skip;
            while (end < close && text[end] != '=' && text[end] != ' ') end++;
            if (IsFormatTag(text.Substring(skip, end - skip)))
            {
                sb.Append(Open).Append(text, open + 1, close - open - 1).Append(Close);
                kept++;
            }
            else
            {
                // kept verbatim
                sb.Append(text, open, close - open + 1);
            }

            start = close + 1;
        }

        // With nothing carried the caller gets the original string back, not the builder's copy.
        if (kept == 0) return text;
        sb.Append(text, start, text.Length - start);
        return sb.ToString();
    }

    // The run-time half: the two substitute characters back to '<' and '>'; a line carrying neither comes back
    // as the same string
    internal static string Restore(string text)
    {
        // Every U+FDD0 and U+FDD1 is turned back, whether Hide put it there or not.
        if (string.IsNullOrEmpty(text) || text.IndexOf(Open) < 0 && text.IndexOf(Close) < 0) return text;
        return text.Replace(Open, '<').Replace(Close, '>');
    }
}
