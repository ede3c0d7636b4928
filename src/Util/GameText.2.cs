using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;
using Encryption = TeamCherry.SharedUtils.Encryption;
using Language = TeamCherry.Localization.Language;
using LocStr = TeamCherry.Localization.StringExtensions;

namespace Stitchwork.Util
{
    /// <summary>Game strings as the game sees them: merged per language, with the mod's
    /// override file for each sheet and language beside them. Reads the game's own store
    /// (the encrypted Languages/ text assets) and the mod files, and writes the mod files.</summary>
    internal static class GameText
    {
        /// <summary>
        /// A kept line starts with '#', so TryLine skips it as a comment and only TryKept reads it.
        /// </summary>
        private const string KeptPrefix = "# kept: ";

        private static bool Alive => DialogueHandler.GameLanguageAlive;

        /// <summary>
        /// Without a live game language there is one language, EN, and no sheets, so Read returns
        /// an empty list.
        /// </summary>
        internal static string[] Languages() =>
            Alive ? Language.GetLanguages() : new[] { "EN" };

        internal static List<string> Sheets()
        {
            if (!Alive) return new List<string>();
            return new List<string>(Language.GetSheets());
        }

        internal static string Current => Alive ? Language.CurrentLanguage().ToString() : "EN";

        /// <summary>
        /// Keyed "lang|sheet", for example "EN|MainMenu". Entries are never removed here, and a
        /// missing asset is cached as an empty map, so it is not loaded again. The cached map
        /// itself is returned, so every caller shares one instance.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _sheets =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        // Tags ("<br>", never "a < b") and numbered format tokens ("{0}").
        private static readonly Regex TokenRx = new Regex(@"<[^<>\s][^<>]{0,30}>|\{\d+\}", RegexOptions.Compiled);

        /// <summary>The entries a game sheet file defines, in file order.</summary>
        internal static Dictionary<string, string> Sheet(string lang, string sheet)
        {
            string ck = lang + "|" + sheet;
            if (_sheets.TryGetValue(ck, out var hit)) return hit;

            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            var asset = Resources.Load<TextAsset>("Languages/" + lang + "_" + sheet);
            if (asset != null)
            {
                using (var xr = XmlReader.Create(new StringReader(Encryption.Decrypt(asset.text))))
                    while (xr.ReadToFollowing("entry"))
                    {
                        // The first attribute of each entry is taken as its name, whatever that
                        // attribute is called.
                        xr.MoveToFirstAttribute();
                        string k = xr.Value;
                        xr.MoveToElement();
                        // The same unescaped line that Language.Get returns in the running game.
                        map[k] = LocStr.UnescapeXml(xr.ReadElementContentAsString().Trim());
                    }
            }
            _sheets[ck] = map;
            return map;
        }

        /// <summary>The translation file one language keeps for a sheet.</summary>
        internal static string OverrideFile(string sheet, string lang) =>
            System.IO.Path.Combine(DialogueHandler.TextLoadPath, sheet, lang + ".yml");

        // The merged catalogue: every sheet's entries in the reference and target languages,
        // with the target's override file laid over them.
        internal static List<LocFile.Entry> Read(string reference, string target)
        {
            var rows = new List<LocFile.Entry>();
            foreach (var sheet in Sheets())
            {
                var refSheet = Sheet(reference, sheet);
                var texts = Sheet(target, sheet);
                var file = ReadOverrides(OverrideFile(sheet, target));
                var entries = file.Entries;

                // Reference entries first, then any the target language has on its own.
                var keys = new List<string>(refSheet.Keys);
                // Keys that only the target language has come after all of the reference keys.
                foreach (var k in texts.Keys) if (!refSheet.ContainsKey(k)) keys.Add(k);

                foreach (var name in keys)
                {
                    // A key absent from either sheet gives "" for that side.
                    texts.TryGetValue(name, out var gameLine);
                    refSheet.TryGetValue(name, out var english);
                    var e = new LocFile.Entry
                    {
                        // A stable identity: the tree survives a change of source language.
                        Key = sheet + "." + name,
                        Source = sheet, Sheet = sheet, Name = name,
                        English = english ?? "", GameLine = gameLine ?? "",
                    };

                    if (entries.TryGetValue(name, out var stored))
                    {
                        e.InFile = true;
                        e.Value = stored.Value;
                        e.Mark = stored.Mark;
                        e.Note = stored.Note;
                    }
                    else
                    {
                        // Without an override, the value shown is the game's own line.
                        e.Value = e.GameLine;
                    }

                    // A kept hash only counts while it matches the current game line; once the
                    // game's text changes, the entry falls back to Missing.
                    Classify(e, file.Kept.TryGetValue(name, out var hash) && hash == Hash(e.GameLine));
                    rows.Add(e);
                }
            }
            return rows;
        }

        /// <summary>An entry's live status from its value, mark, file and kept hash.</summary>
        internal static void Classify(LocFile.Entry e, bool kept)
        {
            // Order decides. Outside the file, kept gives Said, otherwise Missing. In the file, a
            // Draft or Revise mark wins before the token check, and that check compares against
            // the reference text, not GameLine.
            e.State = !e.InFile ? (kept ? LocFile.State.Said : LocFile.State.Missing)
                    : e.Mark == LocFile.Mark.Draft ? LocFile.State.Draft
                    : e.Mark == LocFile.Mark.Revise ? LocFile.State.Revise
                    : TokensMatch(e.English, e.Value) ? LocFile.State.Saved : LocFile.State.Stale;
        }

        /// <summary>The literals a string carries: tags and format tokens, with
        /// multiplicity — "<a> <a>" carries two. Angle-bracket text is a tag only;
        /// literal comparison characters never make a list item.</summary>
        internal static List<(string, int)> Tokens(string s)
        {
            var tokens = new List<(string, int)>();
            foreach (Match m in TokenRx.Matches(s ?? ""))
            {
                // Counts per distinct token: "{0} <b>{0}</b>" gives ({0},2), (<b>,1), (</b>,1).
                int i = tokens.FindIndex(t => t.Item1 == m.Value);
                if (i < 0) tokens.Add((m.Value, 1));
                else tokens[i] = (m.Value, tokens[i].Item2 + 1);
            }
            return tokens;
        }

        /// <summary>Whether a draft still carries what the game's line needs: the same
        /// tokens, each as often.</summary>
        internal static bool TokensMatch(string reference, string text)
        {
            var want = Tokens(reference);
            var have = Tokens(text);
            // An equal number of distinct tokens, with every (token, count) pair present in both,
            // means equal multisets, and order is ignored. "{1} {0}" matches "{0} {1}"; "{0}" does
            // not match "{0} {0}".
            if (want.Count != have.Count) return false;
            foreach (var t in want)
                if (!have.Contains(t)) return false;
            return true;
        }

        /// <summary>A content fingerprint: FNV-1a over the line's characters.</summary>
        internal static string Hash(string s)
        {
            // The 32-bit FNV-1a basis and prime, applied to UTF-16 code units rather than bytes;
            // the multiply wraps in uint. Null and "" hash alike, and the output is always 8
            // lowercase hex digits.
            uint h = 2166136261u;
            string text = s ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                h ^= text[i];
                h *= 16777619u;
            }
            return h.ToString("x8");
        }

        // The override file's lines, and its "# kept:" hashes, by key.
        private static (Dictionary<string, (string Value, LocFile.Mark Mark, string Note)> Entries, Dictionary<string, string> Kept) ReadOverrides(string path)
        {
            var entries = new Dictionary<string, (string Value, LocFile.Mark Mark, string Note)>(StringComparer.Ordinal);
            var kept = new Dictionary<string, string>(StringComparer.Ordinal);
            // No file means both maps are empty, so every line reads as unsaved.
            if (!File.Exists(path)) return (entries, kept);

            foreach (var raw in File.ReadAllLines(path))
            {
                // When a key repeats, the last line for it in the file wins.
                if (TryKept(raw, out var keptKey, out var hash))
                    kept[keptKey] = hash;
                else if (TryLine(raw, out var key, out var value, out var mark, out var note))
                    entries[key] = (value, mark, note);
            }
            return (entries, kept);
        }

        private static bool TryKept(string raw, out string key, out string hash)
        {
            key = hash = null;
            string t = raw.Trim();
            if (!t.StartsWith(KeptPrefix, StringComparison.Ordinal)) return false;
            // Split on single spaces: the first part is the key and the last is the hash. Fewer
            // than two parts is not a kept line.
            var parts = t.Substring(KeptPrefix.Length).Trim().Split(' ');
            if (parts.Length < 2) return false;
            key = parts[0];
            hash = parts[parts.Length - 1];
            return true;
        }

        private static bool TryLine(string raw, out string key, out string value, out LocFile.Mark mark, out string note)
        {
            key = value = note = null;
            mark = LocFile.Mark.None;
            // Only a '#' in the first column marks a comment; blank lines are skipped too.
            if (raw.StartsWith("#") || string.IsNullOrWhiteSpace(raw)) return false;

            // The key ends at the first colon, so a key cannot hold ':' while the value can.
            int colon = raw.IndexOf(':');
            if (colon < 0) return false;
            key = raw.Substring(0, colon).Trim();
            string rest = raw.Substring(colon + 1);
            value = DialogueHandler.UnquoteValue(rest);

            // The mark, if any, is a comment after the closing quote.
            int quote = rest.LastIndexOf('"');
            // A value with no quote at all carries no mark.
            string tail = quote >= 0 ? rest.Substring(quote + 1).Trim() : "";
            if (tail.StartsWith("#", StringComparison.Ordinal))
            {
                string m = tail.Substring(1).Trim();
                if (m == "draft")
                {
                    mark = LocFile.Mark.Draft;
                }
                else if (m == "revise" || m.StartsWith("revise:", StringComparison.Ordinal))
                {
                    mark = LocFile.Mark.Revise;
                    // "revise" alone has length 6 and gets no note. "# revise: tone" gives the
                    // note "tone". "revise:" with nothing after it gives an empty note, not null.
                    note = m.Length > 6 ? m.Substring(7).Trim() : null;
                }
            }
            return true;
        }

        /// <summary>Write one entry into its language's mod file: the line, then its mark.
        /// The file is BOM-less UTF-8.</summary>
        internal static bool Save(string target, LocFile.Entry e, string value, LocFile.Mark mark, string note, out string error) =>
            Rewrite(target, e, lines =>
            {
                // The old value and any kept line both go, so the file holds one line per key,
                // appended at the end.
                Remove(lines, e.Name, true);
                lines.Add(e.Name + ": " + DialogueHandler.QuoteValue(value) + LocFile.MarkText(mark, note));
            }, out error,
            () => { e.InFile = true; e.Value = value; e.Mark = mark; e.Note = mark == LocFile.Mark.Revise ? note : null; Classify(e, false); });

        /// <summary>Settle a line at the game's own reading: record its hash and save nothing.</summary>
        internal static bool Keep(string target, LocFile.Entry e, out string error) =>
            Rewrite(target, e, lines =>
            {
                Remove(lines, e.Name, true);
                // The kept line replaces any saved value, and its hash is taken from the game line
                // as it is now.
                lines.Add(KeptPrefix + e.Name + " " + Hash(e.GameLine));
            }, out error,
            () => { e.InFile = false; e.Value = e.GameLine; e.Mark = LocFile.Mark.None; e.Note = null; Classify(e, true); });

        /// <summary>Drop a line's override and fall back to the game's line.</summary>
        internal static bool RemoveOverride(string target, LocFile.Entry e, out string error) =>
            Rewrite(target, e, lines => Remove(lines, e.Name, true), out error,
            () => { e.InFile = false; e.Value = e.GameLine; e.Mark = LocFile.Mark.None; e.Note = null; Classify(e, false); });

        /// <summary>Remove a key's lines from the bottom up — the line itself, and its
        /// "# kept:" line only when <paramref name="keptToo"/>.</summary>
        private static void Remove(List<string> lines, string key, bool keptToo)
        {
            // Walking backwards lets RemoveAt drop every duplicate without skipping the line after
            // a removed one.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                // continue keeps a removed index from being tested again as an ordinary line.
                if (keptToo && TryKept(lines[i], out string kkey, out _) && kkey == key) { lines.RemoveAt(i); continue; }
                if (TryLine(lines[i], out string lkey, out _, out _, out _) && lkey == key) lines.RemoveAt(i);
            }
        }

        // Shared by Save/Keep/RemoveOverride: read the file's lines without trailing blanks,
        // let change edit them, write the file back, and only once the write succeeded apply
        // the in-memory edit.
        private static bool Rewrite(string target, LocFile.Entry e, Action<List<string>> change, out string error, Action after)
        {
            error = null;
            string path = OverrideFile(e.Sheet, target);
            try
            {
                // Trailing blank lines are dropped so that an appended line follows the last line
                // of content.
                var lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[lines.Count - 1])) lines.RemoveAt(lines.Count - 1);
                change(lines);
                // The sheet folder is created on the first write to it.
                IOUtil.EnsureDirectoryExists(System.IO.Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines, new UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only IO and access errors are caught; anything else propagates. On failure,
                // neither the entry nor the dialogue cache is touched.
                error = ex.Message;
                Plugin.Logger.LogWarning("[GameText] Could not write " + path + ": " + ex.Message);
                return false;
            }
            // The entry changes only once the file has been written.
            after();
            // The dialogue reader caches this file, so its snapshot must follow a write.
            DialogueHandler.InvalidateCache(e.Sheet, target);
            return true;
        }
    }
}
