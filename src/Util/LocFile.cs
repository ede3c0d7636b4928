/*
 * A translation table file: one entry a line, "English text": "translation", in double quotes
 * with \" \\ and \n escapes, then an optional mark ("# draft: note"). Blank lines and lines
 * starting with '#' are skipped. An Entry also carries what the translation views show of a game
 * text line: where it comes from, its English and shipped wording, the translator's mark and note,
 * and its review state. Read(code) gives a language's interface table as the translate tab shows
 * it: every English string the interface knows, with its translation and state; Save writes one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Stitchwork.Util;

internal static class LocFile
{
    /// <summary>The translator's mark on a line: none, a draft, sent back for revision, or passed.</summary>
    internal enum Mark { None, Draft, Revise, Passed, Same }

    /// <summary>Where a line stands in review.</summary>
    internal enum State { Open, Kept, Draft, Revise, Done, Suspect, Stale, Saved, Said, Missing, ToDo, Same, Mismatch, Untranslated }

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
        string word = mark switch { Mark.Draft => "draft", Mark.Revise => "revise", Mark.Passed => "passed", Mark.Same => "same", _ => null };
        if (word == null) return "";
        return "  # " + word + ((mark == Mark.Draft || mark == Mark.Revise) && !string.IsNullOrEmpty(note) ? ": " + note : "");
    }

    /// <summary>The lines of one table file, with their marks.</summary>
    public static List<Entry> ReadFile(string path)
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
            var e = new Entry { Key = key, Value = value };
            string rest = line.Substring(at).Trim();
            if (rest.StartsWith("#", StringComparison.Ordinal))
            {
                string[] parts = rest.Substring(1).Split(new[] { ':' }, 2);
                e.Mark = parts[0].Trim() switch { "draft" => Mark.Draft, "revise" => Mark.Revise, "passed" => Mark.Passed, "same" => Mark.Same, _ => Mark.None };
                if (parts.Length > 1) e.Note = parts[1].Trim();
            }
            list.Add(e);
        }
        return list;
    }

    /// <summary>
    /// A language's interface table: its files' lines (the player's own over the shipped one),
    /// then every other English string the interface knows, not in the file yet.
    /// </summary>
    public static List<Entry> Read(string code)
    {
        var list = new List<Entry>();
        var byKey = new Dictionary<string, Entry>(StringComparer.Ordinal);
        foreach (string file in Loc.TableFiles(code))
            foreach (var e in ReadFile(file))
            {
                if (byKey.TryGetValue(e.Key, out var had)) { had.Value = e.Value; had.Mark = e.Mark; had.Note = e.Note; continue; }
                e.InFile = true;
                byKey[e.Key] = e;
                list.Add(e);
            }
        var english = Loc.EnglishStrings();
        foreach (var key in english.Keys.OrderBy(k => k, StringComparer.Ordinal))
            if (!byKey.ContainsKey(key)) list.Add(new Entry { Key = key, Value = "" });
        foreach (var e in list)
        {
            e.English = english.TryGetValue(e.Key, out var en) ? en : e.Key;
            Classify(e);
        }
        return list;
    }

    /// <summary>An interface line's state, from its mark and how its translation compares to the English.</summary>
    internal static void Classify(Entry e)
    {
        e.State = !e.InFile ? State.ToDo
            : e.Mark == Mark.Draft ? State.Draft
            : e.Mark == Mark.Revise ? State.Revise
            : e.Mark == Mark.Same ? State.Same
            : string.IsNullOrEmpty(e.Value) ? State.ToDo
            : e.Value == e.English ? State.Untranslated
            : !Placeholders(e.English, e.Value, out _, out _) ? State.Mismatch
            : State.Done;
    }

    private static readonly Regex PlaceholderRx = new(@"\{[0-9]+[^{}]*\}", RegexOptions.Compiled);

    /// <summary>The format placeholders ({0}, {1:0.0}) of a text, in order.</summary>
    public static List<string> PlaceholderList(string text) =>
        string.IsNullOrEmpty(text) ? new List<string>() : PlaceholderRx.Matches(text).Select(m => m.Value).ToList();

    /// <summary>Whether a translation has the placeholders of its English, and which it lacks or adds.</summary>
    public static bool Placeholders(string reference, string text, out List<string> missing, out List<string> extra)
    {
        var want = PlaceholderList(reference).Distinct().ToList();
        var have = PlaceholderList(text).Distinct().ToList();
        missing = want.Except(have).ToList();
        extra = have.Except(want).ToList();
        return missing.Count == 0 && extra.Count == 0;
    }

    /// <summary>Writes one line of the player's table of a language, in place of its earlier line.</summary>
    public static bool Save(string code, Entry e, string value, Mark mark, string note,
        IReadOnlyDictionary<string, string> english, out string error)
    {
        error = null;
        string file = Loc.TableFile(code);
        string line = Quote(e.Key) + ": " + Quote(value) + MarkText(mark, note);
        try
        {
            var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
            int at = lines.FindIndex(l => { string t = l.Trim(); int i = 0; return t.Length > 0 && t[0] == '"' && Quoted(t, ref i, out string k) && k == e.Key; });
            if (at >= 0) lines[at] = line; else lines.Add(line);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, lines);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
        e.InFile = true;
        e.Value = value;
        e.Mark = mark;
        e.Note = mark == Mark.Revise ? note : null;
        if (english != null && english.TryGetValue(e.Key, out var en)) e.English = en;
        Classify(e);
        return true;
    }

    /// <summary>A new language's table: its name, then a line per English string, all to do.</summary>
    public static bool CreateLanguage(string code, string name, out string error)
    {
        error = null;
        string file = Loc.TableFile(code);
        if (File.Exists(file)) { error = code + ".yml exists"; return false; }
        var lines = new List<string> { "# " + (string.IsNullOrEmpty(name) ? code : name) };
        lines.AddRange(Loc.EnglishStrings().Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => Quote(k) + ": \"\""));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, lines);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }

    private static string Quote(string s) =>
        "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";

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
