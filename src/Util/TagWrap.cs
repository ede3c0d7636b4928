/*
 * Adds, rewrites or removes TMP rich-text tags of one name around a selection given as two caret
 * positions in either order. Run clamps the selection, has Parts cut it at page and hpage tags
 * into whitespace-trimmed pieces, and asks Pair for the opener and closer hugging each piece; it
 * then rebuilds the string piece by piece according to the mode and reports where the selected
 * text ends up. An empty selection edits or inserts the pair at the caret instead. ValueAt reuses
 * the same piece search to read a tag's value, and StepSize combines it with Set and Clear to move
 * a percentage size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Stitchwork.Util;

/// <summary>
/// Adding, replacing or removing a TMP rich-text tag around a selection inside
/// a string, split into pieces at page tags.
/// </summary>
internal static class TagWrap
{
    /// <summary>Percentage points one size step moves by.</summary>
    internal const int SizeStep = 10;

    /// <summary>
    /// Percent bounds StepSize clamps a size to.
    /// </summary>
    internal const int MinSize = 30;
    internal const int MaxSize = 300;

    internal readonly struct Result
    {
        public readonly string Text;
        /// <summary>Where the selection lies in <see cref="Text"/> afterwards.</summary>
        public readonly int Start;
        public readonly int End;

        public Result(string text, int start, int end)
        {
            Text = text;
            Start = start;
            End = end;
        }
    }

    /// <summary>
    /// Removes the tag from every piece when all pieces already carry it; otherwise adds it only to
    /// the pieces lacking it.
    /// </summary>
    internal static Result Toggle(string text, int anchor, int focus, string name)
    {
        return Run(text, anchor, focus, name, null, Mode.Toggle);
    }

    /// <summary>
    /// Rewrites the opener of each existing pair with this value and adds a new pair to pieces that
    /// have none.
    /// </summary>
    internal static Result Set(string text, int anchor, int focus, string name, string value)
    {
        return Run(text, anchor, focus, name, value, Mode.Set);
    }

    /// <summary>
    /// Removes the pair from pieces that have one; with nothing to remove the text comes back
    /// unchanged.
    /// </summary>
    internal static Result Clear(string text, int anchor, int focus, string name)
    {
        return Run(text, anchor, focus, name, null, Mode.Clear);
    }

    /// <summary>The value of the first pair named <paramref name="name"/> that
    /// covers the selection, or null for none.</summary>
    internal static string ValueAt(string text, int anchor, int focus, string name)
    {
        if (text == null)
        {
            text = "";
        }
        // Ends are ordered and clamped, so a reversed or out-of-range selection is accepted.
        int lo = Clamp(text, Math.Min(anchor, focus));
        int hi = Clamp(text, Math.Max(anchor, focus));

        List<Part> parts = Parts(text, lo, hi, name);
        // An empty or whitespace-only selection yields no pieces, so the caret position itself is
        // checked for a surrounding pair.
        if (parts.Count == 0)
        {
            parts.Add(Pair(text, name, lo, lo));
        }
        foreach (Part hit in parts)
        {
            if (!hit.Paired)
            {
                continue;
            }
            // Searches only inside the opener; the value runs from after '=' up to its '>', and a
            // plain opener gives null.
            int eq = text.IndexOf('=', hit.OpenAt, hit.OpenEnd - hit.OpenAt);
            return eq < 0 ? null : text.Substring(eq + 1, hit.OpenEnd - 1 - (eq + 1));
        }
        return null;
    }

    /// <summary>The size under the selection moved by <paramref name="steps"/>
    /// times <see cref="SizeStep"/>, kept within <see cref="MinSize"/> and
    /// <see cref="MaxSize"/>; reaching 100% removes the tag.</summary>
    internal static Result StepSize(string text, int anchor, int focus, int steps)
    {
        if (text == null)
        {
            text = "";
        }
        // Example: '<size=150%>' with steps -1 gives 140%; '110%' with -1 reaches 100 and clears
        // the tag; no size tag counts as 100%, so +1 sets 110%.
        string value = ValueAt(text, anchor, focus, "size");
        float shown = 100f;
        // TryParse runs only for a value ending in '%', so shown keeps 100 when there is no value;
        // a failed parse leaves percent false and takes the early return.
        bool percent =
            value != null
            && value.EndsWith("%", StringComparison.Ordinal)
            && float.TryParse(
                value.Substring(0, value.Length - 1),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out shown
            );
        if (value != null && !percent)
        {
            // A size that isn't a percentage is left as it is.
            return new Result(text, Clamp(text, Math.Min(anchor, focus)), Clamp(text, Math.Max(anchor, focus)));
        }
        // Math.Round rounds halves to even, so 102.5 becomes 102 before the step; the result is
        // clamped to 30..300, e.g. 300 with +1 stays 300.
        int next = Math.Max(MinSize, Math.Min(MaxSize, (int)Math.Round(shown) + steps * SizeStep));
        return
            next == 100
            ? Clear(text, anchor, focus, "size")
            : Set(text, anchor, focus, "size", next.ToString(CultureInfo.InvariantCulture) + "%");
    }

    private enum Mode
    {
        Toggle,
        Set,
        Clear,
    }

    private static Result Run(string text, int anchor, int focus, string name, string value, Mode mode)
    {
        if (text == null)
        {
            text = "";
        }
        int lo = Clamp(text, Math.Min(anchor, focus));
        int hi = Clamp(text, Math.Max(anchor, focus));
        // Toggle and Clear pass no value, so their opener is plain.
        string open = value == null ? "<" + name + ">" : "<" + name + "=" + value + ">";
        string close = "</" + name + ">";

        List<Part> parts = Parts(text, lo, hi, name);
        // No pieces means an empty or whitespace-only selection; the edit then works on the pair
        // around lo, or inserts an empty pair there.
        if (parts.Count == 0)
        {
            Part edit = Pair(text, name, lo, lo);
            if (!edit.Paired)
            {
                // Inserting puts the caret between the new tags, e.g. Toggle of 'b' at 2 in
                // 'hello' gives 'he<b></b>llo' with the caret at 5.
                return
                    mode == Mode.Clear
                    ? new Result(text, lo, hi)
                    : new Result(text.Insert(lo, open + close), lo + open.Length, lo + open.Length);
            }
            // An empty selection inside a pair edits that pair.
            int old = edit.OpenEnd - edit.OpenAt;
            // Pair on an empty piece finds the opener ending at or before lo and the closer
            // starting at or after it, so removing the closer first keeps OpenAt valid, and the
            // caret shifts back by the old opener's length, plus the new one's for Set.
            return
                mode == Mode.Set
                ? new Result(text.Remove(edit.OpenAt, old).Insert(edit.OpenAt, open), lo - old + open.Length, lo - old + open.Length)
                : new Result(text.Remove(edit.CloseAt, edit.CloseEnd - edit.CloseAt).Remove(edit.OpenAt, old), lo - old, lo - old);
        }

        // Toggle off only when every piece already has it - one stray gap
        // adds it instead.
        bool allPaired = true;
        foreach (Part part in parts)
        {
            allPaired &= part.Paired;
        }

        var sb = new StringBuilder(text.Length + parts.Count * (open.Length + close.Length));
        int from = 0;
        int start = -1;
        int end = -1;
        foreach (Part part in parts)
        {
            // With Toggle and a mix of pieces, paired ones are copied unchanged and only unpaired
            // ones get tags.
            bool unwrap = part.Paired && (mode == Mode.Clear || (mode == Mode.Toggle && allPaired));
            bool replace = part.Paired && mode == Mode.Set;
            bool add = !part.Paired && mode != Mode.Clear;
            if (unwrap || replace)
            {
                // a and b clip the selection to the inside of the pair, so tags Pair found within
                // the piece's edges stay outside the reported selection.
                int a = Math.Max(part.OpenEnd, part.Start);
                int b = Math.Min(part.CloseAt, part.End);
                // Copies up to the old opener and skips it; text between opener and selection and
                // between selection and closer is kept, and from then jumps past the old closer.
                sb.Append(text, from, part.OpenAt - from);
                if (replace)
                {
                    sb.Append(open);
                }
                sb.Append(text, part.OpenEnd, a - part.OpenEnd);
                // Start is taken at the first piece and end at each later one, so the result spans
                // all pieces, page tags between them included; e.g. Toggle of 'b' over 'hi' in
                // '<b>hi</b>' yields 'hi' selected 0..2.
                if (start < 0)
                {
                    start = sb.Length;
                }
                sb.Append(text, a, b - a);
                end = sb.Length;
                sb.Append(text, b, part.CloseAt - b);
                if (replace)
                {
                    sb.Append(close);
                }
                from = part.CloseEnd;
            }
            else
            {
                // Added tags hug the trimmed text, so whitespace around it stays outside;
                // selecting ' hi ' whole gives ' <b>hi</b> '.
                sb.Append(text, from, part.Start - from);
                if (add)
                {
                    sb.Append(open);
                }
                if (start < 0)
                {
                    start = sb.Length;
                }
                sb.Append(text, part.Start, part.End - part.Start);
                end = sb.Length;
                if (add)
                {
                    sb.Append(close);
                }
                from = part.End;
            }
        }
        // An empty piece list returned earlier, so start has been set by here.
        sb.Append(text, from, text.Length - from);
        return new Result(sb.ToString(), start, end);
    }

    private static int Clamp(string text, int i)
    {
        return Math.Max(0, Math.Min(text.Length, i));
    }

    /// <summary>The pieces of <c>[lo,hi)</c> between page tags, each trimmed
    /// of whitespace and matched against the <paramref name="name"/> pair
    /// around it. Empty pieces are dropped.</summary>
    private static List<Part> Parts(string text, int lo, int hi, string name)
    {
        var parts = new List<Part>();

        // Only a page tag ending inside the selection splits it, and the tag itself joins no
        // piece; one ending past hi is scanned as ordinary text.
        int from = lo;
        int i = lo;
        while (i < hi)
        {
            int end = text[i] == '<' ? PageTagEnd(text, i) : -1;
            if (end < 0 || end > hi)
            {
                i++;
                continue;
            }
            AddPart(parts, text, name, from, i);
            from = i = end;
        }
        AddPart(parts, text, name, from, hi);
        return parts;
    }

    private static void AddPart(List<Part> parts, string text, string name, int a, int b)
    {
        // Trimming both ends drops a piece made only of whitespace.
        while (a < b && char.IsWhiteSpace(text[a]))
        {
            a++;
        }
        while (b > a && char.IsWhiteSpace(text[b - 1]))
        {
            b--;
        }
        if (a < b)
        {
            parts.Add(Pair(text, name, a, b));
        }
    }

    /// <summary>The <paramref name="name"/> open and close tags nearest this
    /// piece, found by walking over adjacent tags each way - inward from its
    /// edges and outward past them - and stopping at page tags. Paired only
    /// when both are found in order with no other tag of that name between.</summary>
    private static Part Pair(string text, string name, int a, int b)
    {
        var part = new Part { Start = a, End = b, OpenAt = -1, CloseAt = -1 };

        // First looks for an opener in the run of non-closing tags at the piece's start, then in
        // the run just before it; a page tag or any other text stops each walk.
        for (int p = a; part.OpenAt < 0; )
        {
            int end = AnyTagEnd(text, p);
            if (end < 0 || end > b || text[p + 1] == '/' || PageTagEnd(text, p) >= 0)
            {
                break;
            }
            if (TagEnd(text, p, name) == end)
            {
                part.OpenAt = p;
                part.OpenEnd = end;
            }
            p = end;
        }
        for (int p = a; part.OpenAt < 0; )
        {
            int start = AnyTagStart(text, p);
            if (start < 0 || text[start + 1] == '/' || PageTagEnd(text, start) >= 0)
            {
                break;
            }
            if (TagEnd(text, start, name) == p)
            {
                part.OpenAt = start;
                part.OpenEnd = p;
            }
            p = start;
        }
        // Closers are sought the same way: in the run of closing tags ending the piece, then in
        // the run right after it.
        for (int p = b; part.CloseAt < 0; )
        {
            int start = AnyTagStart(text, p);
            if (start < a || text[start + 1] != '/')
            {
                break;
            }
            if (TagEnd(text, start, name, true) == p)
            {
                part.CloseAt = start;
                part.CloseEnd = p;
            }
            p = start;
        }
        for (int p = b; part.CloseAt < 0; )
        {
            int end = AnyTagEnd(text, p);
            if (end < 0 || text[p + 1] != '/')
            {
                break;
            }
            if (TagEnd(text, p, name, true) == end)
            {
                part.CloseAt = p;
                part.CloseEnd = end;
            }
            p = end;
        }
        // Missing tags, or an opener ending after the closer starts, leave Paired false although
        // OpenAt or CloseAt may be set.
        if (part.OpenAt < 0 || part.CloseAt < 0 || part.OpenEnd > part.CloseAt)
        {
            return part;
        }

        // Another open or close of the same name between the two means these
        // don't belong together.
        int middle = text.IndexOf('<', part.OpenEnd, part.CloseAt - part.OpenEnd);
        while (middle >= 0)
        {
            if (TagEnd(text, middle, name) >= 0 || TagEnd(text, middle, name, true) >= 0)
            {
                return part;
            }
            middle = text.IndexOf('<', middle + 1, part.CloseAt - middle - 1);
        }
        part.Paired = true;
        return part;
    }

    /// <summary>The end of a <c>page</c> or <c>hpage</c> tag at <paramref name="i"/>, or -1.</summary>
    private static int PageTagEnd(string text, int i)
    {
        int end = TagEnd(text, i, "page");
        return end < 0 ? TagEnd(text, i, "hpage") : end;
    }

    /// <summary> The end of any tag at <paramref name="i"/>, or -1. </summary>
    private static int AnyTagEnd(string text, int i)
    {
        // A tag needs '<', at least one character, then '>' with no other '<' between; '<>' and a
        // lone '<' give -1.
        if (i < 0 || i + 2 >= text.Length || text[i] != '<')
        {
            return -1;
        }
        int close = text.IndexOf('>', i + 1);
        return
            close >= i + 2 && text.IndexOf('<', i + 1, close - i - 1) < 0
            ? close + 1
            : -1;
    }

    /// <summary> The start of the tag ending at <paramref name="end"/>, or -1 when
    /// no tag ends there.
    /// </summary>
    private static int AnyTagStart(string text, int end)
    {
        if (end < 3 || end > text.Length || text[end - 1] != '>')
        {
            return -1;
        }
        // Takes the last '<' before the final '>' and accepts it only if it forms a tag ending
        // exactly at end.
        int at = text.LastIndexOf('<', end - 2);
        return at >= 0 && AnyTagEnd(text, at) == end ? at : -1;
    }

    private struct Part
    {
        /// <summary>
        /// Half-open ranges: Start..End is the trimmed piece, OpenAt..OpenEnd and CloseAt..CloseEnd
        /// the tags, with -1 in an At field when none was found.
        /// </summary>
        public int Start;
        public int End;
        public int OpenAt;
        public int OpenEnd;
        public int CloseAt;
        public int CloseEnd;
        /// <summary> Whether both tags were found as a pair. </summary>
        public bool Paired;
    }

    /// <summary>The end of the <paramref name="name"/> tag - plain, or for an
    /// opener with a value after its '=' - at <paramref name="i"/>, or -1.
    /// Case-insensitive because TMP is.</summary>
    private static int TagEnd(string text, int i, string name, bool closing = false)
    {
        int n = text.Length;
        if (i < 0 || i >= n || text[i] != '<')
        {
            return -1;
        }
        int j = i + 1;
        if (closing)
        {
            if (j >= n || text[j] != '/')
            {
                return -1;
            }
            j++;
        }
        // Requires a character after the name so the '>' and '=' checks below stay in range.
        if (j + name.Length >= n)
        {
            return -1;
        }
        if (string.Compare(text, j, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return -1;
        }
        j += name.Length;
        // The name must be followed directly by '>' or, for an opener, '=', so 'b' matches neither
        // '<br>' nor '<bold>'.
        if (text[j] == '>')
        {
            return j + 1;
        }
        if (closing || text[j] != '=')
        {
            return -1;
        }
        int bracket = text.IndexOf('>', j);
        // A value runs to the first '>' and may not contain '<'; e.g. '<size=120%>' at 0 returns
        // 11.
        return bracket >= 0 && text.IndexOf('<', j, bracket - j) < 0 ? bracket + 1 : -1;
    }

}
