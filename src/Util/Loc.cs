/*
 * The interface's translations. Every shown string passes through T, written in English in the
 * code; T looks it up in the table of the active language and falls back to the English. A key
 * starting with '#' is an id whose English comes as the second argument. Key marks a string for
 * translation without translating it, for text that is stored and translated when shown.
 * Tables are lang/<code>.yml beside the plug-in and, written by the translate tab, in the working
 * folder (the player's lines over the shipped ones), read by LocFile. The active language is the
 * GUI/UILanguage setting, or the game's language for "auto"; a change of it, seen by the next T,
 * reloads the table and bumps Generation so that built windows know to rebuild their text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Stitchwork.Util;

internal static class Loc
{
    private static Dictionary<string, string> _table = new(StringComparer.Ordinal);
    private static string _loadedCode;
    // Every string T was asked for this session, with its English (an id's second argument).
    private static readonly Dictionary<string, string> _asked = new(StringComparer.Ordinal);

    /// <summary>Counts language changes; starts at 1 so a window built under 0 is stale.</summary>
    public static int Generation { get; private set; } = 1;

    /// <summary>The folder of the shipped tables.</summary>
    public static string LangDir => Path.Combine(Plugin.InstallPath ?? "", "lang");

    /// <summary>The player's own tables and review records, in the working folder.</summary>
    public static string UserLangDir => Path.Combine(Plugin.BasePath ?? "", "lang");

    /// <summary>The folder the translate tab writes tables to: the player's own.</summary>
    public static string TablesDir => UserLangDir;

    /// <summary>The table file a language's translations are saved to.</summary>
    public static string TableFile(string code) => Path.Combine(TablesDir, code + ".yml");

    /// <summary>The table files of a language that exist: the shipped one, then the player's own.</summary>
    public static List<string> TableFiles(string code)
    {
        var files = new List<string>();
        foreach (string dir in new[] { LangDir, UserLangDir })
        {
            string f = Path.Combine(dir, code + ".yml");
            if (File.Exists(f)) files.Add(f);
        }
        return files;
    }

    /// <summary>The English strings the interface knows: those of the shipped tables and every
    /// one asked for this session, each with its English.</summary>
    public static IReadOnlyDictionary<string, string> EnglishStrings()
    {
        var all = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Directory.Exists(LangDir))
            foreach (string f in Directory.GetFiles(LangDir, "*.yml"))
                try { foreach (var e in LocFile.ReadFile(f)) all[e.Key] = e.Key; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        foreach (var kv in _asked) all[kv.Key] = kv.Value;
        return all;
    }

    /// <summary>A saved translation, taken into the table of the language in use; shown once published.</summary>
    public static void Put(string code, string key, string value)
    {
        if (code == _loadedCode) _table[key] = value;
    }

    /// <summary>Has the built windows show the translations put since the last publish.</summary>
    public static void Publish() => Generation++;

    /// <summary>The active language's table: each English text or id and its translation.</summary>
    public static IReadOnlyDictionary<string, string> Glossary
    {
        get { Refresh(); return _table; }
    }

    /// <summary>The language in use: the setting, or the game's language for "auto"; lower case.</summary>
    public static string ActiveCode
    {
        get
        {
            string set = Plugin.Config?.UILanguage;
            if (string.IsNullOrWhiteSpace(set) || set.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                try { return TeamCherry.Localization.Language.CurrentLanguage().ToString().ToLowerInvariant(); }
                catch (Exception) { return "en"; }
            }
            return set.Trim().ToLowerInvariant();
        }
    }

    /// <summary>The text for the active language, or <paramref name="text"/> itself.</summary>
    public static string T(string text) => T(text, null);

    /// <summary>
    /// For an id ("#doctor.kind-audio") the English is <paramref name="english"/>; for plain
    /// English text the second argument is a note for translators and is not shown.
    /// </summary>
    public static string T(string text, string english)
    {
        if (text == null) return null;
        if (!_asked.ContainsKey(text)) _asked[text] = text.StartsWith("#", StringComparison.Ordinal) && english != null ? english : text;
        Refresh();
        if (_table.TryGetValue(text, out string s) && s.Length > 0) return s;
        return text.StartsWith("#", StringComparison.Ordinal) && english != null ? english : text;
    }

    /// <summary>Marks English text for the tables and returns it untranslated.</summary>
    public static string Key(string text, string note = null) => text;

    /// <summary>The language's own name where the culture is known, else the code.</summary>
    public static string NativeName(string code)
    {
        if (string.IsNullOrEmpty(code)) return code;
        try
        {
            var c = CultureInfo.GetCultureInfo(code);
            return c.CultureTypes.HasFlag(CultureTypes.UserCustomCulture) || c.NativeName.Length == 0 ? code
                : char.ToUpper(c.NativeName[0], c) + c.NativeName.Substring(1);
        }
        catch (CultureNotFoundException) { return code; }
    }

    /// <summary>English, then every language that has a table, sorted.</summary>
    public static List<string> DiscoverLanguages()
    {
        var codes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string dir in new[] { LangDir, UserLangDir })
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*.yml")) codes.Add(Path.GetFileNameWithoutExtension(f).ToLowerInvariant());
        codes.Remove("en");
        var all = new List<string> { "en" };
        all.AddRange(codes);
        return all;
    }

    private static void Refresh()
    {
        string code = ActiveCode;
        if (code == _loadedCode) return;
        _loadedCode = code;
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        if (code != "en")
            foreach (string file in TableFiles(code))
            {
                try { foreach (var e in LocFile.ReadFile(file)) table[e.Key] = e.Value; }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                { Plugin.Logger.LogWarning("[Loc] Cannot read " + file + ": " + ex.Message); }
            }
        _table = table;
        Generation++;
    }
}
