/*
 * Reads the game's decrypted language sheets and a target pack's per-sheet override files, joins
 * them by entry name into LocFile.Entry records, gives each record a review state, and writes
 * single-entry edits or whole review copies back to those files. Read calls Sheet for the
 * reference and target languages and ReadOverrides for the override file, then Classify sets each
 * entry's state. Save, Keep and RemoveOverride all go through Rewrite, which rewrites the whole
 * file and only then updates the entry in memory and asks DialogueHandler to drop its cache for
 * that sheet. Decrypted sheets are cached in a static dictionary for the session, so later changes
 * to the game's assets are not seen. When the game's language system is not alive, the language
 * list falls back to EN and the sheet list is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Stitchwork.Handlers;
using UnityEngine;

namespace Stitchwork.Util
{
    internal static class GameText
    {
        /// <summary>
        /// Every query to the game's Language API below is guarded by this flag; when it is false,
        /// callers get EN-only or empty fallbacks instead.
        /// </summary>
        private static bool Alive => DialogueHandler.GameLanguageAlive;

        internal static string[] Languages() =>
            Alive ? TeamCherry.Localization.Language.GetLanguages() : new[] { "EN" };

        /// <summary>
        /// The game's sheets are copied into a new list, so callers may change the result without
        /// touching the game's own collection.
        /// </summary>
        internal static List<string> Sheets() =>
            Alive ? new List<string>(TeamCherry.Localization.Language.GetSheets())
                  : new List<string>();

        internal static string Current =>
            Alive ? TeamCherry.Localization.Language.CurrentLanguage().ToString() : "EN";

        // The game's decrypted sheet. Cached per language for the session.
        private static readonly Dictionary<string, Dictionary<string, string>> _sheets =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

        /// <summary>{ entry name → decrypted value }. Empty when the sheet is
        /// missing — callers treat "" as nothing shipped.</summary>
        internal static Dictionary<string, string> Sheet(string lang, string sheet)
        {
            // The key joins language and sheet with '|', e.g. "EN|Menu"; pairs such as ("A","BC")
            // and ("AB","C") stay apart as long as neither name contains '|'.
            string cacheKey = lang + "|" + sheet;
            // The cached dictionary instance itself is returned, so any caller that changed it
            // would change what every later caller sees.
            if (_sheets.TryGetValue(cacheKey, out Dictionary<string, string> cached))
                return cached;

            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            // The asset path is Languages/<lang>_<sheet>, e.g. Languages/EN_Menu; a null asset
            // leaves the result empty.
            TextAsset asset = UnityEngine.Resources.Load<TextAsset>("Languages/" + lang + "_" + sheet);
            // Decrypt the text, then read each <entry> by its first attribute.
            if (asset != null)
            {
                using StringReader reader = new StringReader(TeamCherry.SharedUtils.Encryption.Decrypt(asset.text));
                using XmlReader xml = XmlReader.Create(reader);
                // Each entry's key comes from its first attribute, whatever that attribute is
                // named; a later entry with the same key overwrites an earlier one.
                while (xml.ReadToFollowing("entry"))
                {
                    xml.MoveToFirstAttribute();
                    string key = xml.Value;
                    // Moving back to the element is needed before ReadElementContentAsString,
                    // which reads from the element node and moves past its end tag, so the next
                    // ReadToFollowing starts after this entry.
                    xml.MoveToElement();
                    result[key] = TeamCherry.Localization.StringExtensions.UnescapeXml(xml.ReadElementContentAsString().Trim());
                }
            }
            // The empty dictionary for a missing asset is cached too, so a missing sheet is not
            // loaded again this session.
            return _sheets[cacheKey] = result;
        }

        /// <summary>A sheet's override file in a target pack. Always Sheet/Language.yml.</summary>
        internal static string OverrideFile(string sheet, string lang)
            => Path.Combine(DialogueHandler.TextLoadPath, sheet, lang + ".yml");

        /// <summary>Everything in the game's archive, against one target pack.
        /// <paramref name="reference"/> is the language whose lines are shown as
        /// the original.</summary>
        internal static List<LocFile.Entry> Read(string reference, string target)
        {
            var all = new List<LocFile.Entry>();
            foreach (string sheet in Sheets())
            {
                // src gives each entry its reference wording (English) and own gives the target's
                // shipped line (GameLine); either may be empty when its asset is missing.
                Dictionary<string, string> src = Sheet(reference, sheet);
                Dictionary<string, string> own = Sheet(target, sheet);
                // overrides holds the translator's lines by name; kept maps names to the hash
                // recorded when the shipped line was accepted as it is.
                var (overrides, kept) = ReadOverrides(OverrideFile(sheet, target));

                // Every entry of the reference, plus those only the target ships.
                var names = new List<string>(src.Keys);
                // Names only the target ships are appended after the reference names, so each name
                // appears once even when both sheets carry it.
                foreach (string name in own.Keys)
                    if (!src.ContainsKey(name)) names.Add(name);

                foreach (string name in names)
                {
                    // A name missing from either sheet yields null here; the null is turned into
                    // "" below, so later comparisons and hashing never see null.
                    own.TryGetValue(name, out string game);
                    src.TryGetValue(name, out string english);
                    var e = new LocFile.Entry
                    {
                        Key = sheet + "." + name, Source = sheet, Sheet = sheet, Name = name,
                        English = english ?? "", GameLine = game ?? "",
                    };
                    // An override line wins over the shipped text; without one the value shown is
                    // the game's own line and InFile stays false.
                    if (overrides.TryGetValue(name, out var ov))
                    {
                        e.InFile = true; e.Value = ov.Value; e.Mark = ov.Mark; e.Note = ov.Note;
                    }
                    else e.Value = e.GameLine;

                    kept.TryGetValue(name, out string keptAt);
                    // Kept counts only while the stored hash equals the hash of the current
                    // shipped line; a keep recorded for an older wording stops matching once the
                    // game changes that line, and the entry becomes Open.
                    Classify(e, keptAt != null && keptAt == Hash(e.GameLine));
                    all.Add(e);
                }
            }
            return all;
        }

        /// <summary>One rule for an entry's state. Quotes and marks are the
        /// translator's own authoring, never checked against the game; tokens are
        /// the one thing that must match, because the game formats by token index.</summary>
        internal static void Classify(LocFile.Entry e, bool kept)
        {
            // The order of these checks is the rule: no override gives Kept or Open, then Draft,
            // Revise and Passed marks win over any token check, and only an unmarked override is
            // judged by its tokens.
            if (!e.InFile) { e.State = kept ? LocFile.State.Kept : LocFile.State.Open; return; }
            if (e.Mark == LocFile.Mark.Draft) { e.State = LocFile.State.Draft; return; }
            if (e.Mark == LocFile.Mark.Revise) { e.State = LocFile.State.Revise; return; }
            if (e.Mark == LocFile.Mark.Passed) { e.State = LocFile.State.Done; return; }
            // Example: shipped "Take {0} <b>now</b>" against override "Prends <b>maintenant</b>"
            // gives three tokens against two, so the entry is Suspect.
            e.State = TokensMatch(TokenLine(e), e.Value) ? LocFile.State.Done : LocFile.State.Suspect;
        }

        /// <summary>The original whose tokens a translation must share. The
        /// decrypted shipped line when there is one, else the reference.</summary>
        internal static string TokenLine(LocFile.Entry e) =>
            !string.IsNullOrEmpty(e.GameLine) ? e.GameLine : e.English;

        /// <summary>
        /// A token is either an angle-bracket tag whose first inner character is not whitespace or
        /// a bracket, with at most 31 characters inside, or a numbered placeholder such as {0}; so
        /// "a &lt; b" holds no tag, and &lt;color=#fff&gt; is one token with its attribute.
        /// </summary>
        private static readonly Regex TokenRx =
            new Regex(@"<[^<>\s][^<>]{0,30}>|\{\d+\}", RegexOptions.Compiled);

        /// <summary>Every token a line carries, tag attributes whole, with
        /// its count.</summary>
        internal static List<(string Token, int Count)> Tokens(string s)
        {
            // A list keeps tokens in first-seen order; each match costs a linear scan for an
            // earlier equal token.
            var found = new List<(string, int)>();
            foreach (Match m in TokenRx.Matches(s ?? ""))
            {
                // Example: "{0} and {0} <i>" gives [({0}, 2), (<i>, 1)].
                int at = found.FindIndex(t => t.Item1 == m.Value);
                if (at < 0) found.Add((m.Value, 1));
                else found[at] = (m.Value, found[at].Item2 + 1);
            }
            return found;
        }

        /// <summary>Same token set AND same count of each.</summary>
        internal static bool TokensMatch(string reference, string text)
        {
            var want = Tokens(reference);
            var have = Tokens(text);
            // Tokens within each list are distinct, so equal lengths plus every (token, count)
            // pair of want found in have means both lines carry the same tokens equally often;
            // order does not matter, so "{1} {0}" matches "{0} {1}".
            if (want.Count != have.Count) return false;
            foreach (var t in want)
                if (!have.Contains(t)) return false;
            return true;
        }

        /// <summary>32-bit FNV-1a of a line, hex. Detects an upstream change to a
        /// kept original: the hash was of a different line, so this is Open again.</summary>
        internal static string Hash(string s)
        {
            uint h = 2166136261; // 32-bit FNV offset basis, by its definition
            string line = s ?? "";
            for (int i = 0; i < line.Length; i++)
            { unchecked { h = (h ^ line[i]) * 16777619u; } }
            // Always eight lowercase, zero-padded hex digits; this is the form stored in "# kept:"
            // lines and compared in Read.
            return h.ToString("x8");
        }

        /// <summary>
        /// One pass fills two maps: override lines by name, and kept hashes by name; a missing file
        /// yields both empty, and a name repeated in the file keeps its last line.
        /// </summary>
        private static (Dictionary<string, (string Value, LocFile.Mark Mark, string Note)>,
                        Dictionary<string, string>) ReadOverrides(string path)
        {
            var overrides = new Dictionary<string, (string, LocFile.Mark, string)>(StringComparer.Ordinal);
            var kept = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!File.Exists(path)) return (overrides, kept);

            foreach (string raw in File.ReadAllLines(path))
            {
                // Kept lines are tested first and skipped, so they never reach TryLine.
                if (SheetLine.TryKept(raw, out string keptName, out string hash))
                { kept[keptName] = hash; continue; }
                if (TryLine(raw, out string name, out string value, out LocFile.Mark mark, out string note))
                    overrides[name] = (value, mark, note);
            }
            return (overrides, kept);
        }

        /// <summary>One <c>name: "value"</c> override line, with its authoring mark.</summary>
        private static bool TryLine(string raw, out string key, out string value,
                                    out LocFile.Mark mark, out string note)
        {
            // The outs are set before the early return, so callers see null and None for lines
            // that are not entries.
            key = null; value = null; mark = LocFile.Mark.None; note = null;
            if (!SheetLine.TryEntry(raw, out key, out string quoted)) return false;

            value = SheetLine.Unquote(quoted);
            // The mark word is taken from the comment part of the quoted text; any word other than
            // the three listed leaves the mark None. Draft and revise keep MarkWord's second
            // output as the note, while passed keeps none.
            switch (SheetLine.MarkWord(SheetLine.Comment(quoted), out string at))
            {
                case "draft": mark = LocFile.Mark.Draft; note = at; break;
                case "revise": mark = LocFile.Mark.Revise; note = at; break;
                case "passed": mark = LocFile.Mark.Passed; break;
            }
            return true;
        }

        // --- writes ---------------------------------------------------------
        // Whole-file rewrites.

        internal static bool Save(string target, LocFile.Entry e, string value, LocFile.Mark mark,
                                  string note, out string error)
            => Rewrite(target, e, lines =>
            {
                // The whole line is rebuilt from the name, the quoted value and the mark suffix,
                // then handed to Put under this name.
                SheetLine.Put(lines, e.Name,
                    e.Name + ": " + SheetLine.Quote(value) + LocFile.MarkText(mark, note));
            }, out error, () =>
            {
                e.InFile = true; e.Value = value; e.Mark = mark;
                e.Note = mark == LocFile.Mark.Revise ? note : null;
                // kept: false does not matter here, since with InFile true Classify never looks at
                // the kept flag.
                Classify(e, kept: false);
            });

        /// <summary>Shipped text stays, and the file remembers the hash of
        /// the line kept. When upstream rewrites the original, the hash will not
        /// match and the entry comes back as Open.</summary>
        internal static bool Keep(string target, LocFile.Entry e, out string error)
            => Rewrite(target, e, lines =>
            {
                // Both the override line and any earlier kept line for this name are dropped
                // before one fresh kept line is appended, so the file holds at most one keep per
                // name.
                Remove(lines, e.Name, includingKept: true);
                // The hash is of GameLine at the moment of keeping; Read compares it with the hash
                // of whatever the game ships later.
                lines.Add("# kept: " + e.Name + " " + Hash(e.GameLine));
            }, out error, () =>
            {
                e.InFile = false; e.Value = e.GameLine; e.Mark = LocFile.Mark.None; e.Note = null;
                Classify(e, kept: true);
            });

        /// <summary>Back to the shipped text: the override line is gone, and the
        /// entry is Open again.</summary>
        internal static bool RemoveOverride(string target, LocFile.Entry e, out string error)
            => Rewrite(target, e, lines => Remove(lines, e.Name, includingKept: false),
                out error, () =>
                {
                    e.InFile = false; e.Value = e.GameLine; e.Mark = LocFile.Mark.None; e.Note = null;
                    Classify(e, kept: false);
                });

        /// <summary>
        /// Walks backwards so that RemoveAt never shifts a line not yet visited; every matching
        /// line is removed, not only the first.
        /// </summary>
        private static void Remove(List<string> lines, string key, bool includingKept)
        {
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                if (includingKept && SheetLine.TryKept(lines[i], out string keptName, out _)
                    && keptName == key)
                { lines.RemoveAt(i); continue; }
                // Lines are matched by the name TryLine parses, so comments and lines for other
                // names stay untouched.
                if (TryLine(lines[i], out string name, out _, out _, out _) && name == key)
                    lines.RemoveAt(i);
            }
        }

        /// <summary>Copies a pack's lines into the override files for review:
        /// every entry the pack words differently from the game's archive (or that
        /// the archive lacks) gets its review line. The text folder is backed up
        /// once, before the first change.</summary>
        internal static ReviewCopy CopyForReview(string packText, string lang)
        {
            // A missing pack folder returns an empty tally, with no backup and no error.
            var result = new ReviewCopy();
            if (!Directory.Exists(packText)) return result;
            // The text folder the override files live in.
            string archive = DialogueHandler.TextLoadPath;
            try
            {
                // Only sheets the game lists are copied; pack files for any other sheet are
                // ignored.
                foreach (string sheet in Sheets())
                {
                    string packFile = Path.Combine(packText, sheet, lang + ".yml");
                    if (!File.Exists(packFile)) continue;

                    // src is the game's shipped wording in the pack's own language, and it decides
                    // whether a pack line counts as a change.
                    var src = Sheet(lang, sheet);
                    var fromArchive = DialogueHandler.ParseSheetComments(packFile);
                    string target = OverrideFile(sheet, lang);
                    var lines = File.Exists(target)
                        ? new List<string>(File.ReadAllLines(target))
                        : new List<string>();
                    // Each entry's current line, by name, read once.
                    var at = new Dictionary<string, string>(StringComparer.Ordinal);
                    // If a name repeats in the file, this map keeps its last line.
                    foreach (string raw in lines)
                        if (SheetLine.TryEntry(raw, out string nameHere, out _))
                            at[nameHere] = raw;

                    bool wrote = false;
                    foreach (var e in DialogueHandler.ParseSheetFile(packFile))
                    {
                        // Key absent, or present but worded differently from
                        // what the archive ships.
                        bool changed = !src.TryGetValue(e.Key, out string now)
                            || !SheetLine.SameText(now, e.Value);
                        // Example: the archive ships "Open" for an entry and the pack has "Begin",
                        // so the entry goes on; an entry the archive lacks always goes on.
                        if (!changed) continue;

                        fromArchive.TryGetValue(e.Key, out string comment);
                        at.TryGetValue(e.Key, out string existing);
                        // ReviewLine gets the pack value, the pack's comment and the current file
                        // line, and returns the new line along with the rule it applied as kind.
                        string line = SheetLine.ReviewLine(e.Key, e.Value, comment, existing,
                            out SheetLine.Review kind);
                        switch (kind)
                        {
                            case SheetLine.Review.ToReview: result.ToReview++; break;
                            case SheetLine.Review.Passed: result.Passed++; break;
                            case SheetLine.Review.SentBack: result.SentBack++; break;
                            default: result.OwnEdits++; break;
                        }
                        // Every changed entry is tallied above, but a line already in its review
                        // form is not rewritten, so repeating a copy over an unchanged file writes
                        // nothing.
                        if (line == existing) continue;
                        // The backup is made at most once per call, only if the text folder
                        // exists, and just before the first line that differs, so a call that
                        // changes nothing leaves no backup folder.
                        if (result.Backup == null && Directory.Exists(archive))
                        {
                            // The backup sits beside the text folder, named with the local time to
                            // the second.
                            result.Backup = archive + ".backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                            TextMerger.CopyTree(archive, result.Backup);
                        }
                        SheetLine.Put(lines, e.Key, line);
                        wrote = true;
                    }

                    // A sheet's file is written only when one of its lines changed, and that
                    // sheet's cache is dropped right after so the next load sees the new text.
                    if (wrote)
                    {
                        IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(target));
                        // UTF-8 without BOM.
                        File.WriteAllLines(target, lines, new System.Text.UTF8Encoding(false));
                        DialogueHandler.InvalidateCache(sheet, lang);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A partial review copy is still a review copy.
                result.Error = ex.Message;
                Plugin.Logger.LogWarning($"[GameText] The review copy of {packText} stopped: {ex.Message}");
            }
            // The summary is logged even after an error, with the counts reached so far; sheets
            // written before the failure stay written.
            Plugin.Logger.LogInfo(
                $"[GameText] Review copy of {packText} ({lang}): {result.ToReview} to review, " +
                $"{result.Passed} passed, {result.SentBack} sent back, {result.OwnEdits} own edits. " +
                $"Backup: {result.Backup ?? "none"}");
            return result;
        }

        /// <summary>Everything a review copy had to do: the tally by line rule, and where the text folder was backed up.</summary>
        internal sealed class ReviewCopy
        {
            /// <summary>
            /// Counts of changed entries by the kind ReviewLine reported; any kind other than
            /// Draft, Passed or SentBack counts as OwnEdits.
            /// </summary>
            public int ToReview, Passed, SentBack, OwnEdits;
            public string Backup;   // the text folder, copied aside first; null when nothing needed rewriting
            public string Error;    // non-null when the copy stopped at a file that could not be read or written
        }

        /// <summary>Read → edit → write → report, shared by save/keep/remove so
        /// each of them is only the change that differs. Creates the <c>Sheet/</c> dir on first write.</summary>
        private static bool Rewrite(string target, LocFile.Entry e, Action<List<string>> change,
                                    out string error, Action after)
        {
            // error stays null on success; on failure it holds the exception message, and the
            // method returns false before after runs.
            error = null;
            string path = OverrideFile(e.Sheet, target);
            try
            {
                var lines = File.Exists(path)
                    ? new List<string>(File.ReadAllLines(path))
                    : new List<string>();
                // Trailing blank lines are dropped before the change, so a line appended by Keep
                // lands right after the last real line rather than after a gap.
                while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[lines.Count - 1]))
                    lines.RemoveAt(lines.Count - 1);

                // change works on the list in memory only; nothing is written until it returns.
                change(lines);
                IOUtil.EnsureDirectoryExists(Path.GetDirectoryName(path));
                // The file is rewritten whole, without a BOM; I/O and access failures here or in
                // the read above are caught below, and exceptions of any other type propagate.
                File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The entry list stays as it was.
                error = ex.Message;
                Plugin.Logger.LogWarning($"[GameText] Could not write {path}: {ex.Message}");
                return false;
            }
            // after runs only once the write has succeeded, so the entry in memory never shows a
            // state the file lacks; the cache is dropped last.
            after();
            DialogueHandler.InvalidateCache(e.Sheet, target);
            return true;
        }
    }
}
