using System;
using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// Which tokens appear in only one of two strings, found by a longest common subsequence over word, whitespace and rich-text tag tokens. Whitespace is never marked.
/// </summary>
public static class KitDiff
{
    private const int MaxTokens = 600;       // 600² ints < 1.5 MB

    /// <summary>
    /// Fills both lists, best effort: past the cap it degrades to one whole-string mark per side when the strings differ.
    /// </summary>
    /// <param name="marksA">Mark ranges for <paramref name="a"/>, cleared first.</param>
    /// <param name="marksB">Likewise for <paramref name="b"/>.</param>
    public static void Mark(string a, string b, List<Vector2Int> marksA, List<Vector2Int> marksB)
    {
        marksA.Clear(); marksB.Clear();
        var ta = Tokens(a ?? ""); var tb = Tokens(b ?? "");

        if (ta.Count > MaxTokens || tb.Count > MaxTokens)
        {
            // Over the cap, each side gets one range covering its whole string, or nothing when
            // the strings are equal.
            if (a != b) { marksA.Add(new Vector2Int(0, (a ?? "").Length)); marksB.Add(new Vector2Int(0, (b ?? "").Length)); }
            return;
        }

        // The table is (n+1)×(m+1); at the cap that is 601² ≈ 361k ints.
        int n = ta.Count, m = tb.Count;
        var dp = new int[n + 1, m + 1];
        // dp[i, j] holds the common-subsequence length of the suffixes ta[i..] and tb[j..]. Row n
        // and column m stay 0.
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                dp[i, j] = Same(a, ta[i], b, tb[j]) ? dp[i + 1, j + 1] + 1 : Mathf.Max(dp[i + 1, j], dp[i, j + 1]);

        var keepA = new bool[n]; var keepB = new bool[m];
        for (int i = 0, j = 0; i < n && j < m;)
        {
            // On a tie the walk steps in a first, so a fixed input always gives the same marks.
            if (Same(a, ta[i], b, tb[j])) { keepA[i++] = keepB[j++] = true; }
            else if (dp[i + 1, j] >= dp[i, j + 1]) i++;
            else j++;
        }

        Ranges(a, ta, keepA, marksA);
        Ranges(b, tb, keepB, marksB);
    }

    private static bool Same(string a, Vector2Int x, string b, Vector2Int y)
        => x.y - x.x == y.y - y.x && string.CompareOrdinal(a, x.x, b, y.x, x.y - x.x) == 0;

    private static void Ranges(string s, List<Vector2Int> tokens, bool[] keep, List<Vector2Int> into)
    {
        int start = -1, end = -1;
        for (int i = 0; i < tokens.Count; i++)
        {
            bool space = char.IsWhiteSpace(s[tokens[i].x]);
            // A kept token closes the open range. Whitespace never opens a range but does not
            // break one either, and end only moves on non-space tokens. "x y" becomes (0,3), and a
            // trailing space is left out.
            if (keep[i]) { if (start >= 0) { into.Add(new Vector2Int(start, end)); start = -1; } }
            else if (!space) { if (start < 0) start = tokens[i].x; end = tokens[i].y; }
        }
        if (start >= 0) into.Add(new Vector2Int(start, end));
    }

    private static List<Vector2Int> Tokens(string s)
    {
        var tokens = new List<Vector2Int>();
        for (int i = 0; i < s.Length;)
        {
            char c = s[i];
            int end = i + 1;
            if (c == '<')
            {
                int gt = s.IndexOf('>', i);                       // rich-text tag
                // An unclosed '<', or a tag longer than 40 characters, becomes a one-character
                // token.
                if (gt > i && gt - i <= 40) end = gt + 1;
            }
            else if (char.IsWhiteSpace(c))
                while (end < s.Length && char.IsWhiteSpace(s[end])) end++;
            else if (c < 0x2E80 && char.IsLetterOrDigit(c))       // ASCII+Latin: 'don't' stays whole; kana/CJK don't
                while (end < s.Length && s[end] < 0x2E80 && (char.IsLetterOrDigit(s[end]) || s[end] == '\'')) end++;
            tokens.Add(new Vector2Int(i, end)); i = end;
        }
        return tokens;
    }
}
