/*
 * A translation table file: one entry a line, "English text": "translation", in double quotes
 * with \" \\ and \n escapes. Blank lines and lines starting with '#' are skipped. An Entry also
 * carries what the translation views show of a game text line: where it comes from, its English
 * and shipped wording, the translator's mark and note, and its review state.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Stitchwork.Util;

internal static class LocFile
{
    /// <summary>The translator's mark on a line: none, a draft, sent back for revision, or passed.</summary>
    internal enum Mark { None, Draft, Revise, Passed }

    /// <summary>Where a line stands in review.</summary>
    internal enum State { Open, Kept, Draft, Revise, Done, Suspect, Stale, Saved, Said, Missing }

    internal sealed class Entry
    {
        public string Key;
        public string Value;
        public string Source, Sheet, Name, English, GameLine, Note;
        public bool InFile;
        public Mark Mark;
        public State State;
    }

    /// <summary>The comment a mark is written as after a line's value, with two spaces before it.</summary>
    internal static string MarkText(Mark mark, string note)
    {
        string word = mark switch { Mark.Draft => "draft", Mark.Revise => "revise", Mark.Passed => "passed", _ => null };
        if (word == null) return "";
        return "  # " + word + (mark != Mark.Passed && !string.IsNullOrEmpty(note) ? ": " + note : "");
    }

    public static List<Entry> Read(string path)
    {
        var list = new List<Entry>();
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            int at = 0;
            if (!Quoted(line, ref at, out string key)) continue;
            while (at < line.Length && (line[at] == ' ' || line[at] == ':')) at++;
            if (!Quoted(line, ref at, out string value)) continue;
            list.Add(new Entry { Key = key, Value = value });
        }
        return list;
    }

    private static bool Quoted(string s, ref int at, out string text)
    {
        text = null;
        if (at >= s.Length || s[at] != '"') return false;
        var sb = new StringBuilder();
        for (int i = at + 1; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"') { at = i + 1; text = sb.ToString(); return true; }
            if (c == '\\' && i + 1 < s.Length)
            {
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n);
            }
            else sb.Append(c);
        }
        return false;
    }
}
