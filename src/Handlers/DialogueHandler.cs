/*
 * Replaces the game's text. The Text/<Sheet>/<LANG>.yml files of the working folder and of each
 * enabled pack hold lines of the form KEY: "value"  # comment; for the game's current language, a
 * postfix on the game's Language.Get answers with the file's value instead of the game's. The
 * working folder wins over packs and an earlier pack over a later one (TextMerger moves lines
 * between a pack and the working folder). Sheets are read once and cached per language and sheet;
 * InvalidateCache drops one, and ReloadIfChanged drops those whose files changed on disk. Every answered text is reported to
 * OnTextAccessed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using Stitchwork.Packs;
using Stitchwork.Util;
using TeamCherry.Localization;

namespace Stitchwork.Handlers
{
    [HarmonyPatch]
    internal static class DialogueHandler
    {
        /// <summary>Sheet overrides by "LANG|Sheet", with the stamp of the files when read.</summary>
        private static readonly Dictionary<string, (long Stamp, Dictionary<string, string> Lines)> _cache =
            new Dictionary<string, (long, Dictionary<string, string>)>(StringComparer.Ordinal);

        /// <summary>Called with the sheet, the key and the text shown for every text the game asks for.</summary>
        public static event Action<string, string, string> OnTextAccessed;

        public static string TextLoadPath => Path.Combine(Plugin.BasePath, "Text");

        /// <summary>The game's language system answers; false before it has started.</summary>
        public static bool GameLanguageAlive
        {
            get
            {
                try { Language.CurrentLanguage(); return true; }
                catch (Exception) { return false; }
            }
        }

        public static string CurrentLangCode => GameLanguageAlive ? Language.CurrentLanguage().ToString() : "EN";

        /// <summary>{ key → value } of a sheet file; empty when the file is missing or unreadable.</summary>
        public static Dictionary<string, string> ParseSheetFile(string path)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, rest) in Entries(path)) result[key] = SheetLine.Unquote(rest);
            return result;
        }

        /// <summary>{ key → trailing comment } of a sheet file, for the lines that carry one.</summary>
        public static Dictionary<string, string> ParseSheetComments(string path)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, rest) in Entries(path))
            {
                string c = SheetLine.Comment(rest);
                if (c.Length > 0) result[key] = c;
            }
            return result;
        }

        private static IEnumerable<(string, string)> Entries(string path)
        {
            string[] lines;
            try { lines = File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>(); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Plugin.Logger.LogWarning($"[Text] Cannot read {path}: {e.Message}");
                yield break;
            }
            foreach (string raw in lines)
                if (SheetLine.TryEntry(raw, out string key, out string rest) && key.Length > 0)
                    yield return (key, rest);
        }

        public static string QuoteValue(string v) => SheetLine.Quote(v);
        public static string UnquoteValue(string raw) => SheetLine.Unquote(raw);

        /// <summary>The game's own text for a key, without any override.</summary>
        public static string GameText(string sheet, string key)
        {
            _bypass = true;
            try { return Language.Get(key, sheet); }
            finally { _bypass = false; }
        }

        [ThreadStatic] private static bool _bypass;

        /// <summary>What a text dump wrote, and the error that stopped it, if any.</summary>
        public struct TextDumpResult { public int Languages, Sheets, Entries; public long Ms; public string Error; }

        /// <summary>Writes every sheet of every language the game ships, as vanilla text, to
        /// Dumps/Text/&lt;sheet&gt;/&lt;lang&gt;.yml in the working folder. The game's language
        /// flips while it runs, then comes back.</summary>
        public static TextDumpResult DumpText()
        {
            var r = new TextDumpResult();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            LanguageCode before = Language.CurrentLanguage();
            try
            {
                var sheets = Util.GameText.Sheets();
                foreach (string lang in Util.GameText.Languages())
                {
                    if (!Enum.TryParse(lang, out LanguageCode code)) continue;
                    Language.SwitchLanguage(code);
                    r.Languages++;
                    foreach (string sheet in sheets)
                    {
                        var lines = new List<string>();
                        foreach (string key in Language.GetKeys(sheet))
                            lines.Add(key + ": " + QuoteValue(GameText(sheet, key)));
                        string dir = Path.Combine(Plugin.BasePath, "Dumps", "Text", sheet);
                        IOUtil.EnsureDirectoryExists(dir);
                        File.WriteAllLines(Path.Combine(dir, lang + ".yml"), lines);
                        r.Entries += lines.Count;
                    }
                }
                r.Sheets = sheets.Count;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                r.Error = e.Message;
                Plugin.Logger.LogWarning($"[Text] Dump stopped: {e.Message}");
            }
            finally { Language.SwitchLanguage(before); }
            r.Ms = clock.ElapsedMilliseconds;
            return r;
        }

        public static void InvalidateCache(string sheet, string lang) => _cache.Remove(lang + "|" + sheet);

        /// <summary>Drops every cached sheet whose file changed or went; true when any did.</summary>
        public static bool ReloadIfChanged()
        {
            var stale = new List<string>();
            foreach (var kv in _cache)
            {
                string[] parts = kv.Key.Split('|');
                if (Stamp(Files(parts[0], parts[1])) != kv.Value.Stamp) stale.Add(kv.Key);
            }
            foreach (string k in stale) _cache.Remove(k);
            return stale.Count > 0;
        }

        /// <summary>The sheets read so far, by language and sheet: each key's replacement text.</summary>
        public static Dictionary<string, Dictionary<string, Dictionary<string, string>>> TextCache
        {
            get
            {
                var byLang = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.Ordinal);
                foreach (var kv in _cache)
                {
                    int bar = kv.Key.IndexOf('|');
                    string lang = kv.Key.Substring(0, bar), sheet = kv.Key.Substring(bar + 1);
                    if (!byLang.TryGetValue(lang, out var sheets)) byLang[lang] = sheets = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
                    sheets[sheet] = kv.Value.Lines;
                }
                return byLang;
            }
        }

        /// <summary>
        /// The replacement lines read so far in the current language whose sheet, key or text holds
        /// <paramref name="query"/>, ignoring case, leaving out the "sheet|key" pairs in <paramref name="skip"/>.
        /// </summary>
        public static IEnumerable<(string, string, string)> SearchCache(string query, ICollection<string> skip)
        {
            if (!TextCache.TryGetValue(CurrentLangCode, out var sheets)) yield break;
            foreach (var sheet in sheets)
                foreach (var line in sheet.Value)
                {
                    if (skip.Contains(sheet.Key + "|" + line.Key)) continue;
                    if (sheet.Key.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || line.Key.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                        || (line.Value ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                        yield return (sheet.Key, line.Key, line.Value);
                }
        }

        // The sheet's file in the working folder, then in each enabled pack, in the order they win.
        private static List<string> Files(string lang, string sheet)
        {
            var files = new List<string> { Path.Combine(TextLoadPath, sheet, lang + ".yml") };
            foreach (string pack in PackManager.ActivePackPaths) files.Add(Path.Combine(pack, "Text", sheet, lang + ".yml"));
            return files;
        }

        // Changes when any of the files is written, made, removed, or the packs change.
        private static long Stamp(List<string> files)
        {
            long stamp = 17;
            foreach (string file in files)
                stamp = stamp * 31 + file.GetHashCode() + (File.Exists(file) ? File.GetLastWriteTimeUtc(file).Ticks : 0);
            return stamp;
        }

        private static Dictionary<string, string> Overrides(string lang, string sheet)
        {
            string cacheKey = lang + "|" + sheet;
            if (_cache.TryGetValue(cacheKey, out var hit)) return hit.Lines;
            var files = Files(lang, sheet);
            var lines = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string file in files)
                foreach (var kv in ParseSheetFile(file)) lines.TryAdd(kv.Key, kv.Value);
            _cache[cacheKey] = (Stamp(files), lines);
            return lines;
        }

        [HarmonyPatch(typeof(Language), nameof(Language.Get), new[] { typeof(string), typeof(string) })]
        [HarmonyPostfix]
        private static void GetPostfix(string key, string sheet, ref string __result)
        {
            if (_bypass || key == null || sheet == null) return;
            if (Overrides(CurrentLangCode, sheet).TryGetValue(key, out string value)) __result = value;
            OnTextAccessed?.Invoke(sheet, key, __result);
        }
    }
}
