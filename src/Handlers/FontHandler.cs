/*
 * Bakes TrueType and OpenType files from the active packs, the base install and registered named
 * fonts into old-TMP font assets, and wires them into text rendering in two ways. Folders named
 * after a live asset or language slot replace that asset in place, and files under _fallback
 * become extra assets appended to the global TMP fallback list. Reload is the entry point: it
 * destroys what the previous pass retired, skips when there is no font work, then runs
 * ApplyTargeted before ReloadFallback. Both paths render glyphs one at a time through a reflected
 * FontEngine method into a scratch texture and shelf-pack them into an Alpha8 atlas. Shared state
 * includes the runtime-seen characters (debounced by Tick into FontFileWatcher.ReloadFonts), the
 * per-asset replacement records and the injected asset list. Each pass unloads the FontEngine
 * faces and drops the held font bytes once it is done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using Stitchwork.Packs;
using Stitchwork.Util;
using Stitchwork.Watchers;
using Unity.Collections;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace Stitchwork.Handlers
{
    /// <summary>
    /// Bakes the font files packs supply into TMP font assets.
    ///
    /// Files under `Fonts/_fallback/` are rendered (via FontEngine, TMP's own
    /// glyph baker) into fallback assets that are injected into
    /// TMP_Settings.fallbackFontAssets. Folders named after a game font asset
    /// or a language code replace that asset in place and are restored when
    /// the file goes away.
    ///
    /// The baked charset is every non-ASCII character of the pack's
    /// replacement text plus the characters seen at runtime.
    /// </summary>
    public static class FontHandler
    {
        /// <summary>
        /// Names starting with this prefix mark the fallback assets, atlases and materials built
        /// here. IsOurs, BuildLiveCoverage, FindLiveSdfMaterialTemplate and the global-list cleanup
        /// all match on it, so changing it changes which objects count as ours.
        /// </summary>
        private const string AssetPrefix = "Stitchwork_Fallback_";
        /// <summary>
        /// Shadow assets, atlases and materials carry this prefix. IsOurs checks it so a shadow is
        /// never resolved as a replacement target or listed among the live assets.
        /// BuildLiveCoverage does not exclude it, though.
        /// </summary>
        private const string ShadowPrefix = "Stitchwork_Shadow_";
        /// <summary>
        /// Used only to name the atlases of targeted bakes. Nothing in the class matches on it;
        /// those atlases are tracked through their TargetRecord.
        /// </summary>
        private const string TargetAtlasPrefix = "Stitchwork_Target_";
        /// <summary>
        /// Also written into the fallback FaceInfo. BakeGlyphs derives gutter 9 from it and a cell
        /// of pointSize + 19, so 48 pt gives 67 px cells.
        /// </summary>
        private const int Padding = 5; // glyph padding in the fallback atlases

        /// <summary>
        /// Null when the lookup failed. Every bake path goes through InitBridge first and does
        /// nothing without it.
        /// </summary>
        private static MethodInfo _tryAddGlyphToTexture;
        /// <summary>
        /// Set after the first lookup attempt, so a failed lookup is not retried and its warning
        /// logs once.
        /// </summary>
        private static bool _bridgeInit;
        /// <summary>
        /// Fallback assets in the order they go into the global list. A full bake refills it and
        /// delta bakes append supplementary assets at the end.
        /// </summary>
        private static readonly List<TMProOld.TMP_FontAsset> _ourAssets = new();
        /// <summary>
        /// Objects retired during a pass are collected here and destroyed only at the start of the
        /// next Reload, not at the moment they are replaced.
        /// </summary>
        private static readonly List<UnityEngine.Object> _graveyard = new();
        /// <summary>
        /// Never reset, so the missing-template warning appears at most once per session even
        /// though the bake retries on each reload.
        /// </summary>
        private static bool _warnedNoTemplate;

        // Keeps the font bytes alive while FontEngine holds the face.
        private static byte[] _loadedFaceBytes;

        // Charset the current bake covers (for delta-bake superset checks).
        private static HashSet<uint> _bakedCharset;
        /// <summary>
        /// Stamps from Stamps() for the files the last successful full bake used. Delta eligibility
        /// compares these in order.
        /// </summary>
        private static List<string> _bakedFontFiles;
        /// <summary>
        /// Bitmap mode of the last full bake. A different mode fails the delta check and forces a
        /// full rebake.
        /// </summary>
        private static bool _bakedBitmapMode;
        /// <summary>
        /// Written only when a full bake is injected and compared with Mathf.Approximately. A
        /// changed scale setting therefore forces a full rebake.
        /// </summary>
        private static float _bakedScale = -1f;

        // Path + mtime + size stamps, so a replaced font file is noticed.
        private static List<string> Stamps(List<string> files)
        {
            // Keeps the input order. The delta check compares with SequenceEqual, so the same
            // files in another order also count as a change.
            return files.Select(f =>
            {
                FileInfo i = new(f);
                // A present file gives a stamp such as "a.ttf|5000|2048". A missing file gives the
                // bare path, so a file that vanishes or reappears still changes the stamp.
                return i.Exists ? $"{f}|{i.LastWriteTimeUtc.Ticks}|{i.Length}" : f;
            }).ToList();
        }

        // ── Runtime-seen charset ──
        // Every non-ASCII codepoint handed to the renderer is remembered; a
        // debounced font reload then bakes what the live fonts lack.
        private static readonly HashSet<uint> _seenChars = new();
        /// <summary>
        /// Real time of the last call that added a new codepoint. Tick measures the debounce from
        /// here.
        /// </summary>
        private static float _seenDirtyAt;
        private static bool _seenDirty;
        private const float SeenDebounceSec = 1.5f;
        /// <summary>
        /// NoteTaggedText checks the cap only on entry, so one long call can carry the set somewhat
        /// past it. After that nothing more is recorded until restart.
        /// </summary>
        private const int SeenCharsCap = 20_000;

        /// <summary>
        /// Records each non-ASCII UTF-16 unit of text, or the full codepoint for a valid surrogate
        /// pair. For example, D83D DE00 becomes 0x1F600. A lone surrogate is stored as its own
        /// value. The call is ignored when both font features are off.
        /// </summary>
        public static void NoteTaggedText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (!Plugin.Config.FontFallbackEnabled && !Plugin.Config.FontReplaceEnabled) return;
            if (_seenChars.Count >= SeenCharsCap) return; // hostile/garbage text guard
            var added = false;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // ASCII is skipped on the assumption that every game font has it. Only codepoints
                // 128 and up ever reach the seen set.
                if (c < 128) continue;
                uint cp = c;
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    cp = (uint)char.ConvertToUtf32(c, text[++i]);
                if (_seenChars.Add(cp)) added = true;
            }
            // The timestamp is refreshed only when something new was added. Repeated known text
            // therefore neither re-arms nor delays the debounce.
            if (!added) return;
            _seenDirty = true;
            _seenDirtyAt = Time.realtimeSinceStartup;
        }

        // ── Charset growth from reloaded text ──
        // A text reload may bring characters the baked fonts lack; the coordinator first tries
        // to add them to the replaced assets in place (ExtendCharset), else rebuilds.
        private static bool _charsetPending;

        /// <summary>
        /// Read by the caller that decides between ExtendCharset and a full reload after text
        /// changed.
        /// </summary>
        public static bool CharsetPending => _charsetPending;

        public static void NoteCharsetGrew()
        {
            // The flag is left untouched when both font features are off, so disabled fonts never
            // ask for charset work.
            if (Plugin.Config.FontFallbackEnabled || Plugin.Config.FontReplaceEnabled) _charsetPending = true;
        }

        /// <summary>
        /// Adds the wanted characters to the replaced assets' atlases in place. False when the
        /// fallback assets lack some of them: those are baked whole, so only a rebuild adds them.
        /// </summary>
        public static bool ExtendCharset()
        {
            // Cleared first, so a false return still consumes the pending request and the caller's
            // rebuild is what answers it.
            _charsetPending = false;
            var wanted = WantedCharset();
            // When no fallback assets exist, the check passes and only the targets are extended.
            // When fallback assets exist but the baked set misses a wanted character, nothing is
            // extended and false asks for a rebuild.
            if (_ourAssets.Count > 0 && (_bakedCharset == null || !_bakedCharset.IsSupersetOf(wanted))) return false;
            // Copied to a list before iterating. ExtendTarget's own true/false result is discarded
            // here; only the superset check decides the return value.
            foreach (var rec in _targets.Values.ToList()) ExtendTarget(rec, wanted);
            return true;
        }

        // ── Font tags ──
        // <font="Name"> names a font asset by name; TMP refuses names it does not know.
        private static readonly HashSet<string> _unknownFontTags = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>True when the tag at <paramref name="start"/> (just after '&lt;') is font=.</summary>
        public static bool IsFontTag(int[] chars, int start)
        {
            const string Font = "font=";
            // The span is read as code points cast to char. Out-of-range starts or a buffer too
            // short for the five letters return false rather than throwing.
            if (chars == null || start < 0 || start + Font.Length > chars.Length) return false;
            // Compares case-insensitively, so "FONT=" and "Font=" also match; the caller's start
            // index must point just after '<'.
            for (int i = 0; i < Font.Length; i++)
                if (char.ToLowerInvariant((char)chars[start + i]) != Font[i]) return false;
            return true;
        }

        /// <summary>Notes the font a refused font tag names, logging each name once.</summary>
        public static void NoteUnknownFontTag(int[] chars, int start, int end)
        {
            var name = new System.Text.StringBuilder();
            // Skips the five characters of "font=", then reads up to end, also stopping at the
            // buffer's length.
            for (int i = start + 5; i < end && i < chars.Length; i++) name.Append((char)chars[i]);
            // Strips surrounding quotes and spaces, so font="Title A" and font='Title A' both give
            // Title A.
            string font = name.ToString().Trim('"', '\'', ' ');
            // The set ignores case, so "Arial" and "arial" log once between them. Empty names are
            // neither logged nor stored.
            if (font.Length > 0 && _unknownFontTags.Add(font))
                Plugin.Logger.LogInfo($"[Font] Text names font '{font}', which the game does not know; it is let through.");
        }

        // ── Named fonts (StitchworkApi.Fonts) ──
        // "owner:name" → font file; baked with the fallback fonts.
        private static readonly Dictionary<string, string> _named = new(StringComparer.Ordinal);

        /// <summary>The named-font register is part of this build.</summary>
        public static bool RegisterBuilt => true;

        /// <summary>
        /// A later registration with the same owner and name replaces the earlier path. Every call
        /// requests a font reload, even when the path is unchanged.
        /// </summary>
        public static void RegisterNamed(string owner, string name, string path)
        {
            // Named fonts join DiscoverFontFiles after the folder fonts, so they are baked as
            // fallback fonts, not as targeted replacements.
            _named[owner + ":" + name] = path;
            FontFileWatcher.ReloadFonts = true;
        }

        public static bool UnregisterNamed(string owner, string name)
        {
            // Returns false without requesting a reload when the key was not registered.
            if (!_named.Remove(owner + ":" + name)) return false;
            FontFileWatcher.ReloadFonts = true;
            return true;
        }

        public static int UnregisterAllNamed(string owner)
        {
            // Matching "owner:" with the colon means owner "ab" does not remove keys of owner
            // "abc".
            var keys = _named.Keys.Where(k => k.StartsWith(owner + ":", StringComparison.Ordinal)).ToList();
            foreach (var k in keys) _named.Remove(k);
            // A reload is requested only if something was removed; the count tells the caller how
            // many names went away.
            if (keys.Count > 0) FontFileWatcher.ReloadFonts = true;
            return keys.Count;
        }

        public static void Tick()
        {
            // Fires once the last new codepoint is more than 1.5 s of real time old. Each newly
            // seen character moves that mark, so a steady stream of new text keeps postponing the
            // reload.
            if (_seenDirty && Time.realtimeSinceStartup - _seenDirtyAt > SeenDebounceSec)
            {
                _seenDirty = false;
                FontFileWatcher.ReloadFonts = true;
            }
        }

        // Cheap gate: true when a reload cannot find any font work — nothing
        // injected or targeted and no font file in any Fonts folder.
        private static bool NothingToDo()
        {
            // Any existing replacement, injected asset or named font means the reload must run, if
            // only to restore or remove them after their files are gone.
            if (_targets.Count > 0 || _ourAssets.Count > 0 || _named.Count > 0) return false;
            foreach (var packPath in PackManager.ActivePackPaths)
                if (HasFontFile(Path.Combine(packPath, "Fonts"))) return false;
            // The base install's Fonts folder is checked last; only when it also has no font file
            // is the reload skipped.
            return !HasFontFile(Path.Combine(Plugin.BasePath, "Fonts"));
        }

        // Any *.ttf/.otf anywhere in the tree; stops at the first hit.
        private static bool HasFontFile(string dir)
        {
            // A missing directory counts as no fonts.
            if (!Directory.Exists(dir)) return false;
            try
            {
                // Walks the whole tree, including _fallback and per-target folders, and returns on
                // the first .ttf or .otf.
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    if (f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return true; // transient fs error: take the full path, let it decide
            }
            return false;
        }

        /// <returns>
        /// False when nothing ran — no font files in any source and nothing
        /// injected or targeted.
        /// </returns>
        public static bool Reload()
        {
            // The graveyard is emptied before the no-work check, so objects retired by the
            // previous pass are destroyed even when this reload does nothing else.
            foreach (var a in _graveyard)
                if (a != null) UnityEngine.Object.Destroy(a);
            _graveyard.Clear();

            // False tells the caller no font work ran, and no timing line is logged.
            if (NothingToDo()) return false;

            var sw = Stopwatch.StartNew();
            // Targeted replacement runs before the fallback pass. Its faces are unloaded at its
            // end, and each fallback bake loads its own face again.
            ApplyTargeted();
            var targeted = sw.ElapsedMilliseconds;
            ReloadFallback();
            var total = sw.ElapsedMilliseconds;
            // Only passes of 20 ms or more are logged; the targeted share includes its own
            // sub-step split from _targetedLaps.
            if (total >= 20)
                Plugin.Logger.LogInfo($"[ReloadTiming] FontHandler.Reload: {total} ms (targeted {targeted}: {_targetedLaps}; fallback {total - targeted})");
            return true;
        }

        // ── Targeted replacement ──
        // A font folder NAMED after a game font asset (`Fonts/Graphik-Medium/…`)
        // replaces that asset in place: the asset takes our baked atlas and
        // glyphs, a shadow copy of the vanilla asset sits first in its
        // fallback chain, and every material sharing the vanilla atlas is
        // retargeted. Folders named after a language code replace that
        // language's font asset.

        private sealed class TargetRecord
        {
            /// <summary>
            /// The live game asset being replaced. Restore writes the vanilla data back into this
            /// same object.
            /// </summary>
            public TMProOld.TMP_FontAsset Asset;
            /// <summary>
            /// Kept for log lines only; matching uses the dictionary key and File.
            /// </summary>
            public string Target;            // folder name as authored
            public string File;              // drop file path
            /// <summary>
            /// Together with FileLength, SameFile compares this against the file on disk to tell an
            /// in-place extend from a full rebake.
            /// </summary>
            public DateTime FileMtime;       // stamp: same path ≠ same bytes
            public long FileLength;
            public HashSet<uint> BakedCorpus; // characters the bake covered
            /// <summary>
            /// The game's own atlas. If it has been destroyed by restore time, the shadow copy
            /// takes its place.
            /// </summary>
            public Texture2D VanillaAtlas;
            /// <summary>
            /// A copy of the vanilla atlas owned by the shadow asset; graveyarded on restore unless
            /// it had to stand in for a lost vanilla atlas.
            /// </summary>
            public Texture2D ShadowAtlas;
            public TMProOld.FaceInfo VanillaFace;
            /// <summary>
            /// Cloned glyphs, so later edits to the asset do not reach them. Restore and the shadow
            /// asset both use this array.
            /// </summary>
            public TMProOld.TMP_Glyph[] VanillaGlyphs;
            public TMProOld.KerningTable VanillaKerning;
            /// <summary>
            /// Material texture size and gradient scale before replacement. Restore writes them
            /// back to the asset's material and every retargeted material.
            /// </summary>
            public float VanillaTexW, VanillaTexH, VanillaGradient;
            // Live state
            public TMProOld.TMP_FontAsset Shadow;
            public Texture2D OurAtlas;
            /// <summary>
            /// Every glyph placed so far. ExtendTarget appends to it and re-adds the whole list to
            /// the asset each time.
            /// </summary>
            public List<TMProOld.TMP_Glyph> Glyphs; // all, kept across extends
            /// <summary>
            /// The packer that made the bake. Keeping it lets ExtendTarget continue placing glyphs
            /// after the last one instead of repacking.
            /// </summary>
            public Shelf Shelf;                     // atlas packing state
            /// <summary>
            /// Materials, other than the asset's own and the shadow's, that read the vanilla atlas
            /// and were pointed at ours; restore points them back.
            /// </summary>
            public readonly List<Material> Retargeted = new();
            /// <summary>
            /// Point size and padding of the original bake. ExtendTarget loads the face and renders
            /// new glyphs with the same values so they match.
            /// </summary>
            public int PointSize;
            public int Padding;
        }

        /// <summary>
        /// Keyed by the game asset's GetInstanceID. EnsureShadowFirst, ExtendCharset and
        /// ApplyTargeted all look up records here.
        /// </summary>
        private static readonly Dictionary<int, TargetRecord> _targets = new();
        /// <summary>
        /// Keys combine folder name and the live-asset signature, so the unresolved message repeats
        /// only when the set of live assets changes.
        /// </summary>
        private static readonly HashSet<string> _unresolvedLogged = new(StringComparer.Ordinal);

        // Last targeted pass's sub-step split, for the [ReloadTiming] line.
        private static string _targetedLaps = "";

        /// <summary>
        /// Shelf packer over one square atlas: glyphs are placed row by row
        /// at their final positions, so extending a font is plain
        /// CopyTexture calls.
        /// </summary>
        private sealed class Shelf
        {
            /// <summary>
            /// Gutter is both the spacing between glyphs and the margin kept free at the atlas
            /// edges.
            /// </summary>
            public readonly int Size, Gutter;
            private int _penX, _penY, _rowH;
            public Shelf(int size, int gutter)
            {
                Size = size;
                Gutter = gutter;
                _penX = gutter;
                _penY = gutter;
            }

            public bool TryPlace(int w, int h, out int x, out int y)
            {
                // Wraps when the glyph plus a trailing gutter would cross the right edge. Space
                // left in earlier rows is never revisited.
                if (_penX + w + Gutter > Size)
                {
                    _penX = Gutter;
                    // The next row starts below the tallest glyph of the finished row plus a
                    // gutter. Shorter glyphs in a row leave unused space under them.
                    _penY += _rowH + Gutter;
                    _rowH = 0;
                }
                // On failure x and y are zero, but a wrap done just above has already moved the
                // pen. Later smaller glyphs still try the new row.
                if (_penY + h + Gutter > Size) { x = y = 0; return false; }
                x = _penX;
                y = _penY;
                // Example: Size 512, Gutter 9, pen at (9, 9); placing 40x50 returns (9, 9), moves
                // the pen x to 58 and sets the row height to 50.
                _penX += w + Gutter;
                if (h > _rowH) _rowH = h;
                return true;
            }
        }

        /// <summary>
        /// AtlasSize is the square side in pixels. Uncovered counts characters the font lacks, and
        /// PackFailed counts render failures plus glyphs the shelf could not fit.
        /// </summary>
        private sealed record Bake(Texture2D Atlas, List<TMProOld.TMP_Glyph> Glyphs, Shelf Shelf,
            int AtlasSize, int Uncovered, int PackFailed);

        /// <summary>
        /// A glyph just rendered into the scratch texture. X, Y, W and H give the padded region to
        /// copy out in scratch coordinates, and Glyph holds FontEngine's rect and metrics.
        /// </summary>
        private struct GlyphRing
        {
            public Glyph Glyph;
            public int X;
            public int Y;
            public int W;
            public int H;
        }

        /// <summary>
        /// Keeps the shadow of a replaced asset first in that asset's
        /// fallback list (runtime code may have touched it since our last
        /// assignment).
        /// </summary>
        internal static void EnsureShadowFirst(TMProOld.TMP_FontAsset font)
        {
            // No-op for assets that are not replaced or whose shadow has been destroyed.
            if (!_targets.TryGetValue(font.GetInstanceID(), out var rec) || rec.Shadow == null) return;
            var list = font.fallbackFontAssets;
            // A null list is replaced by a new one holding only the shadow.
            if (list == null)
            {
                font.fallbackFontAssets = new List<TMProOld.TMP_FontAsset> { rec.Shadow };
                return;
            }
            // The object cast compares references and bypasses Unity's overloaded equality, so the
            // early exit happens only when the exact shadow is already first.
            if (list.Count > 0 && (object)list[0] == rec.Shadow) return;
            // Remove drops at most one earlier occurrence, then Insert puts the shadow at index 0,
            // so any other entries keep their order behind it.
            list.Remove(rec.Shadow);
            list.Insert(0, rec.Shadow);
        }

        /// <summary>The distinct font slots of ChangeFontByLanguage.</summary>
        private static readonly string[] SlotAliases = { "default", "JA", "RU", "ZH", "ZH_TW", "KO" };

        /// <summary>
        /// Folder names that mean a language rather than a font asset name.
        /// </summary>
        private static readonly string[] LanguageAliases =
        {
            "default", "EN", "FR", "DE", "ES", "IT", "PT_BR", "PT",
            "JA", "RU", "ZH", "ZH_TW", "KO"
        };

        /// <summary>
        /// Latin codes share ChangeFontByLanguage.defaultFont. During discovery only the folder
        /// matching the current game language counts, and the others are skipped.
        /// </summary>
        private static readonly string[] LatinCodes =
            { "EN", "FR", "DE", "ES", "IT", "PT_BR", "PT" };

        // Game language code as read at the last discovery; a language
        // change re-runs discovery so the Latin slot follows the language.
        private static string _targetedLanguage;

        /// <summary>
        /// Decides which live assets each target folder should replace, restores records that no
        /// longer apply, then extends unchanged replacements in place or rebakes changed ones. It
        /// refreshes text only when something changed.
        /// </summary>
        private static void ApplyTargeted()
        {
            _targetedLaps = "";
            // Without the reflected FontEngine method nothing in this pass runs, neither bakes nor
            // restores, and the timing split stays empty.
            if (!InitBridge()) return;

            var sw = Stopwatch.StartNew();
            // With replacement disabled the file map is empty, so wanted stays empty and the
            // restore loop puts back every current record.
            var files = Plugin.Config.FontReplaceEnabled
                ? DiscoverTargetFiles()
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var t1 = sw.ElapsedMilliseconds;
            var t2 = t1; var t3 = t1;
            Dictionary<int, (TMProOld.TMP_FontAsset Asset, string Target, string File)> wanted = new();

            if (files.Count > 0)
            {
                WarnCoexistenceOnce();
                // The live-asset signature also keys the unresolved-target message, and the method
                // logs the live asset list when that picture changed.
                var liveSig = LogLiveAssetsIfChanged();
                t2 = sw.ElapsedMilliseconds;
                foreach (var kv in files)
                {
                    // A language code can resolve to several assets, one for each distinct asset
                    // found in that slot of a ChangeFontByLanguage component.
                    var targets = ResolveTarget(kv.Key);
                    if (targets.Count == 0)
                    {
                        if (_unresolvedLogged.Add(kv.Key + "|" + liveSig))
                            Plugin.Logger.LogInfo($"[Font] Target '{kv.Key}' matches no live font asset yet; the [Font] Live font assets line lists the names and slots.");
                        continue;
                    }
                    foreach (var asset in targets)
                    {
                        // An asset already claimed earlier in this loop keeps its first folder and
                        // file, so one asset never gets two replacements in a pass.
                        if (!wanted.ContainsKey(asset.GetInstanceID()))
                            wanted[asset.GetInstanceID()] = (asset, kv.Key, kv.Value);
                    }
                }
                t3 = sw.ElapsedMilliseconds;
            }

            var changed = false;

            if (_targets.Count > 0)
            {
                // Restorations first: an asset no longer targeted, or
                // targeted by a different file, gets its vanilla state back.
                foreach (var gone in _targets.Keys.ToList())
                {
                    var rec = _targets[gone];
                    // A record is restored when its asset is no longer wanted or is now wanted
                    // with another file path. Same path with new content is handled in the bake
                    // loop.
                    if (!wanted.TryGetValue(gone, out var now) ||
                        !string.Equals(now.File, rec.File, StringComparison.OrdinalIgnoreCase))
                    {
                        RestoreTarget(rec);
                        changed = true;
                    }
                }
            }
            // Nothing to replace: text is refreshed only when a restore happened, and the live
            // list is logged again to show the vanilla state.
            if (wanted.Count == 0)
            {
                if (changed) { RefreshAllText(); LogLiveAssetsIfChanged(); }
                _targetedLaps = $"files {t1}, live list {t2 - t1}, resolve {t3 - t2}, " +
                                $"restore {sw.ElapsedMilliseconds - t3}";
                return;
            }

            // The wanted charset is computed once and shared by every target in this pass.
            var wantedCs = WantedCharset();
            var t4 = sw.ElapsedMilliseconds;
            foreach (var g in wanted.Values)
            {
                // A wanted asset that has been destroyed since resolution is skipped and gets no
                // record.
                if (g.Asset == null) continue;
                var id = g.Asset.GetInstanceID();
                _targets.TryGetValue(id, out var rec);
                // Same path, modification time and length: keep the existing atlas and only add
                // newly wanted characters.
                if (rec != null && SameFile(rec, g.File))
                {
                    if (ExtendTarget(rec, wantedCs)) changed = true;
                    continue;
                }
                // Same path with different content: the old replacement is undone before rebaking,
                // so the new bake starts from vanilla data.
                if (rec != null) RestoreTarget(rec); // file content changed
                // Passing the old record makes the corpus come from the vanilla glyphs recorded at
                // the first replacement. Without one, the asset's current characters are used.
                var corpus = BuildCorpus(g.Asset, rec);
                // The bake covers the vanilla characters plus the wanted set, so text shown before
                // the replacement keeps its glyphs in our atlas where the file has them.
                corpus.UnionWith(wantedCs);
                if (ReplaceAsset(g.Asset, g.Target, g.File, corpus)) changed = true;
            }

            // Runs after every bake and extend, releasing the faces and the byte array kept alive
            // for them.
            FontEngine.UnloadAllFontFaces();
            _loadedFaceBytes = null;
            var tBakes = sw.ElapsedMilliseconds;
            if (changed) RefreshAllText();
            _targetedLaps = $"files {t1}, live list {t2 - t1}, resolve {t3 - t2}, " +
                            $"characters {t4 - t3}, bakes {tBakes - t4}, refresh {sw.ElapsedMilliseconds - tBakes}";
        }

        /// <summary>
        /// Same path, same mtime and same length as the file the record was
        /// baked from.
        /// </summary>
        private static bool SameFile(TargetRecord rec, string file)
        {
            // Paths compare without case. A missing file counts as changed, which leads to a
            // restore and a rebake attempt.
            if (!string.Equals(rec.File, file, StringComparison.OrdinalIgnoreCase)) return false;
            FileInfo fi = new(file);
            return fi.Exists && fi.LastWriteTimeUtc == rec.FileMtime && fi.Length == rec.FileLength;
        }

        /// <summary>
        /// Characters a replacement must keep renderable: the vanilla glyphs
        /// recorded at the first replacement, else the asset's own
        /// characters.
        /// </summary>
        private static HashSet<uint> BuildCorpus(TMProOld.TMP_FontAsset asset, TargetRecord existing)
        {
            // Returns a new set that the caller extends with the wanted charset.
            HashSet<uint> corpus = new();
            if (existing != null)
            {
                // Uses the vanilla record, not the asset's current dictionary, which still holds
                // our bake at this point.
                foreach (var g in existing.VanillaGlyphs)
                    if (g.id > 0) corpus.Add((uint)g.id);
                return corpus;
            }
            if (asset.characterDictionary is { } cd)
            {
                foreach (var k in cd.Keys)
                    if (k > 0) corpus.Add((uint)k);
            }
            return corpus;
        }

        /// <summary>
        /// The replacement text's non-ASCII codepoints plus the runtime-seen
        /// set.
        /// </summary>
        private static HashSet<uint> WantedCharset()
        {
            // ReplacementTextCharset builds a fresh set, so the union here does not alter
            // _seenChars or other callers' sets.
            var set = ReplacementTextCharset();
            // Unlike ComputeCharset, every seen character is kept here, even ones live fonts
            // already cover, because a replacement takes the asset's place and must render them
            // itself.
            set.UnionWith(_seenChars);
            return set;
        }

        // ── Discovery ────────────────────────────────────────────

        /// <summary>
        /// Folder name → the folder's first drop file, from the active packs
        /// first and the base install's Fonts/ last.
        /// </summary>
        private static Dictionary<string, string> DiscoverTargetFiles()
        {
            // Folder names compare without case, so "Graphik-Medium" and "graphik-medium" from two
            // sources are the same target and the later one is a conflict.
            Dictionary<string, string> result = new(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> owners = new(StringComparer.OrdinalIgnoreCase);
            // Saves the language this discovery used. OnGameLanguageChanged compares against it to
            // decide whether a reload is needed.
            _targetedLanguage = GameText.Current;
            // At most one source may fill the Latin/default slot; a second
            // one is recorded as a conflict.
            (bool Chosen, string Owner) slot = (false, null);
            foreach (var packPath in PackManager.ActivePackPaths)
                AddTargetsFrom(Path.Combine(packPath, "Fonts"), packPath, result, owners, ref slot);
            // The base install has no owner, so conflict records show null for it; it is scanned
            // last and loses to any pack.
            AddTargetsFrom(Path.Combine(Plugin.BasePath, "Fonts"), null, result, owners, ref slot);
            return result;
        }

        /// <summary>
        /// Scans one Fonts root for per-font folders. A Latin language folder
        /// counts only when it matches the current game language; it wins
        /// over a "default" folder for the shared Latin/default slot.
        /// </summary>
        private static void AddTargetsFrom(string fontsDir, string owner,
            Dictionary<string, string> result, Dictionary<string, string> owners,
            ref (bool Chosen, string Owner) slot)
        {
            // Each source gets its own Latin and default candidates; only the final choice touches
            // the shared slot.
            if (!Directory.Exists(fontsDir)) return;
            string latin = null, latinFile = null;
            string def = null, defFile = null;
            foreach (var folder in Directory.GetDirectories(fontsDir))
            {
                var name = Path.GetFileName(folder);
                // The _fallback folder belongs to the fallback path and is never a target.
                if (string.Equals(name, "_fallback", StringComparison.OrdinalIgnoreCase)) continue;
                List<string> dropFiles = new();
                // Only top-level font files of the folder count, sorted by name. The first in that
                // order is the one baked.
                AddFontsFrom(folder, dropFiles);
                if (dropFiles.Count == 0) continue;
                if (IsLatinCode(name))
                {
                    // Only the first Latin folder matching the current language is kept. When the
                    // language reads PT_BR, a PT folder matches because Norm maps both to PT.
                    if (latin == null && SameLanguage(name, _targetedLanguage)) { latin = name; latinFile = dropFiles[0]; }
                    continue;
                }
                if (string.Equals(name, "default", StringComparison.OrdinalIgnoreCase))
                {
                    // A default folder only stands in when this source has no matching Latin
                    // folder.
                    def = name;
                    defFile = dropFiles[0];
                    continue;
                }
                // A name already filled by an earlier source stays with it, and the later owner is
                // recorded as a conflict.
                if (result.ContainsKey(name))
                    ConflictTracker.Record("font", name, owners[name], owner);
                else { result[name] = dropFiles[0]; owners[name] = owner; }
            }
            // A matching Latin folder beats default; example: language FR with folders FR and
            // default picks FR's file.
            var effective = latin ?? def;
            if (effective == null) return;
            // A second source offering Latin/default is logged as a conflict under "default" and
            // its choice is dropped, even if it names another Latin code.
            if (slot.Chosen)
            {
                ConflictTracker.Record("font", "default", slot.Owner, owner);
                return;
            }
            slot = (true, owner);
            // The key is the folder name as it appears, such as "FR" or "default". ResolveTarget
            // maps both to the defaultFont slot.
            result[effective] = latin != null ? latinFile : defFile;
            owners[effective] = owner;
        }

        private static bool IsLatinCode(string folder) =>
            Array.Exists(LatinCodes, c => string.Equals(c, folder, StringComparison.OrdinalIgnoreCase));

        private static bool SameLanguage(string folder, string language) =>
            language != null &&
            string.Equals(Norm(folder), Norm(language), StringComparison.OrdinalIgnoreCase);

        private static string Norm(string s) =>
            string.Equals(s, "PT_BR", StringComparison.OrdinalIgnoreCase) ? "PT" : s;

        // ── Replacements in place ────────────────────────────────

        /// <summary>
        /// Game language change: the Latin slot follows the language, so a
        /// changed language triggers a font reload.
        /// </summary>
        internal static void OnGameLanguageChanged()
        {
            // Nothing happens before the first discovery. After that, any change of the game
            // language code asks for a reload that rediscovers the Latin slot.
            if (_targetedLanguage != null &&
                !string.Equals(GameText.Current, _targetedLanguage, StringComparison.OrdinalIgnoreCase))
                FontFileWatcher.ReloadFonts = true;
        }

        /// <summary>
        /// The live assets a folder name targets: the language slot's assets
        /// for a language code, else the assets of that name. Our own assets
        /// are never targets.
        /// </summary>
        private static List<TMProOld.TMP_FontAsset> ResolveTarget(string target)
        {
            List<TMProOld.TMP_FontAsset> found = new();
            // The language check runs first, so a game asset literally named "default" or "KO"
            // cannot be targeted by name.
            if (Array.Exists(LanguageAliases, a => string.Equals(a, target, StringComparison.OrdinalIgnoreCase)))
            {
                // FindObjectsOfTypeAll also returns inactive and not-in-scene objects, so
                // components of unloaded prefabs can contribute slots.
                foreach (var comp in Resources.FindObjectsOfTypeAll<ChangeFontByLanguage>())
                {
                    if (comp == null) continue;
                    var asset = SlotOf(comp, target);
                    // Each asset is listed once even when many components share it, and shadows or
                    // fallback assets in a slot are skipped.
                    if (asset != null && !IsOurs(asset) && !found.Contains(asset)) found.Add(asset);
                }
                return found;
            }
            foreach (var asset in Resources.FindObjectsOfTypeAll<TMProOld.TMP_FontAsset>())
            {
                if (asset == null || IsOurs(asset)) continue;
                // Name match ignores case; several assets with the same name are all returned and
                // all replaced.
                if (string.Equals(asset.name, target, StringComparison.OrdinalIgnoreCase) &&
                    !found.Contains(asset))
                    found.Add(asset);
            }
            return found;
        }

        private static bool IsOurs(TMProOld.TMP_FontAsset fa) =>
            fa.name.StartsWith(AssetPrefix, StringComparison.Ordinal) ||
            fa.name.StartsWith(ShadowPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Every Latin code and "default" resolve to defaultFont. Unknown aliases yield null, which
        /// callers skip.
        /// </summary>
        private static TMProOld.TMP_FontAsset SlotOf(ChangeFontByLanguage c, string alias) => alias.ToUpperInvariant() switch
        {
            "DEFAULT" or "EN" or "ES" or "FR" or "DE" or "IT" or "PT" or "PT_BR" => c.defaultFont,
            "JA" => c.fontJA,
            "RU" => c.fontRU,
            "ZH" => c.fontZH,
            "ZH_TW" => c.fontZH_TW,
            "KO" => c.fontKO,
            _ => null
        };

        /// <summary>
        /// Replaces an SDF asset in place with a bake of <paramref name="file"/>.
        /// A shadow asset keeps a copy of the vanilla atlas and glyphs and is
        /// put first in the asset's fallback chain; every material sharing
        /// the vanilla atlas is retargeted to ours.
        /// </summary>
        /// <param name="target">The folder name as authored — status reporting only.</param>
        private static bool ReplaceAsset(TMProOld.TMP_FontAsset asset, string target, string file, HashSet<uint> corpus)
        {
            // Bitmap assets are left unchanged; the caller sees false and records nothing for
            // them.
            if (asset.fontAssetType != TMProOld.TMP_FontAsset.FontAssetTypes.SDF)
            {
                Plugin.Logger.LogWarning($"[Font] '{asset.name}' is a bitmap font asset; targeted replacement handles SDF assets only — skipped.");
                return false;
            }
            var material = asset.material;
            var vanillaAtlas = asset.atlas;
            var vanillaFace = asset.fontInfo;
            if (material == null || vanillaAtlas == null || vanillaFace == null)
            {
                Plugin.Logger.LogWarning($"[Font] '{asset.name}' has no material, atlas or face info — skipped.");
                return false;
            }

            // Bakes at the vanilla point size held to 24–256: 90 stays 90, 300 becomes 256 and 12
            // becomes 24.
            var pt = Mathf.Clamp(Mathf.RoundToInt(vanillaFace.PointSize), 24, 256);
            // The material's _GradientScale is taken as the vanilla spread, with face padding + 1
            // used when the shader has no such property.
            var spread = material.HasProperty("_GradientScale")
                ? material.GetFloat("_GradientScale")
                : vanillaFace.Padding + 1f;
            // Example: gradient scale 5 gives padding 4, clamped to 2–16. The material later gets
            // padding + 1, so its gradient scale stays 5.
            var padding = Mathf.Clamp(Mathf.RoundToInt(spread) - 1, 2, 16);

            var sw = Stopwatch.StartNew();
            // Renders SDF glyphs for the whole corpus into a fresh atlas named after the asset.
            var baked = BakeGlyphs(file, pt, padding, corpus, bitmap: false, $"{TargetAtlasPrefix}{asset.name}");
            if (baked == null) return false;
            var (ourAtlas, glyphs, shelf, atlasSize, uncovered, packFailed) = baked;
            // A file that covers nothing is not applied; its empty atlas goes to the graveyard and
            // the asset stays vanilla.
            if (glyphs.Count == 0)
            {
                Plugin.Logger.LogWarning($"[Font] '{Path.GetFileName(file)}' covered none of '{asset.name}' — skipped.");
                _graveyard.Add(ourAtlas);
                return false;
            }

            // Stamps are read after a successful bake. SameFile compares them on later passes to
            // choose between extend and rebake.
            DateTime mtime = File.GetLastWriteTimeUtc(file);
            long length = new FileInfo(file).Length;

            var record = new TargetRecord
            {
                Asset = asset,
                Target = target,
                File = file,
                BakedCorpus = corpus,
                FileMtime = mtime,
                FileLength = length,
                VanillaAtlas = vanillaAtlas,
                VanillaFace = CloneFace(vanillaFace),
                VanillaGlyphs = asset.characterDictionary != null
                    ? asset.characterDictionary.Values.Select(TMProOld.TMP_Glyph.Clone).ToArray()
                    : Array.Empty<TMProOld.TMP_Glyph>(),
                VanillaKerning = asset.kerningInfo,
                VanillaTexW = material.HasProperty("_TextureWidth") ? material.GetFloat("_TextureWidth") : vanillaAtlas.width,
                VanillaTexH = material.HasProperty("_TextureHeight") ? material.GetFloat("_TextureHeight") : vanillaAtlas.height,
                VanillaGradient = spread,
                OurAtlas = ourAtlas,
                Glyphs = glyphs,
                Shelf = shelf,
                PointSize = pt,
                Padding = padding
            };

            // Shadow: a copy of the vanilla atlas with the vanilla glyphs.
            var shadowAtlas = new Texture2D(vanillaAtlas.width, vanillaAtlas.height,
                vanillaAtlas.format, vanillaAtlas.mipmapCount > 1)
            {
                name = $"{ShadowPrefix}{asset.name}_Atlas", hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            shadowAtlas.filterMode = vanillaAtlas.filterMode;
            shadowAtlas.wrapMode = vanillaAtlas.wrapMode;
            record.ShadowAtlas = shadowAtlas;
            // Once the asset points at our atlas, nothing may reference the vanilla one, so it is
            // flagged to survive unused-asset unloads until restore needs it.
            vanillaAtlas.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            // Copies the texture data between textures without reading pixels back on the CPU.
            Graphics.CopyTexture(vanillaAtlas, record.ShadowAtlas);

            // The shadow material copies the asset's material settings but samples the copied
            // atlas.
            var shadowMat = new Material(material)
            {
                name = $"{ShadowPrefix}{asset.name}_Mat", hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            shadowMat.SetTexture("_MainTex", record.ShadowAtlas);
            var shadow = ScriptableObject.CreateInstance<TMProOld.TMP_FontAsset>();
            shadow.name = ShadowPrefix + asset.name;
            shadow.hideFlags = HideFlags.DontUnloadUnusedAsset;
            shadow.fontAssetType = TMProOld.TMP_FontAsset.FontAssetTypes.SDF;
            // The shadow gets its own empty fallback list, so it does not loop back into the
            // asset's chain.
            shadow.fallbackFontAssets = new List<TMProOld.TMP_FontAsset>();
            shadow.atlas = record.ShadowAtlas;
            shadow.material = shadowMat;
            shadow.AddFaceInfo(CloneFace(vanillaFace));
            shadow.AddGlyphInfo(record.VanillaGlyphs);
            shadow.AddKerningInfo(record.VanillaKerning ?? new TMProOld.KerningTable());
            // ReadFontDefinition comes after the three Add calls so it reads the face, glyphs and
            // kerning just set.
            shadow.ReadFontDefinition();
            record.Shadow = shadow;

            // Asset takes ours.
            var fi = CloneFace(vanillaFace);
            fi.Padding = padding;
            fi.AtlasWidth = atlasSize;
            fi.AtlasHeight = atlasSize;
            asset.atlas = ourAtlas;
            asset.AddFaceInfo(fi);
            asset.AddGlyphInfo(glyphs.ToArray());
            // The replacement has no kerning, and the vanilla kerning stays only in the record and
            // the shadow.
            asset.AddKerningInfo(new TMProOld.KerningTable());
            asset.ReadFontDefinition();
            // Gradient padding + 1 matches the spread the glyphs were baked with, keeping SDF
            // edges at the same width.
            SetAtlasOnMaterial(material, ourAtlas, atlasSize, padding + 1);

            // Every other material pointing at the vanilla atlas reads ours.
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                // Skips the asset's material, already set, and the shadow material, which must
                // keep the shadow atlas; only materials sampling the vanilla atlas are changed.
                if (m == null || m == material || m == shadowMat || !m.HasProperty("_MainTex") || m.mainTexture != vanillaAtlas) continue;
                SetAtlasOnMaterial(m, ourAtlas, atlasSize, padding + 1);
                record.Retargeted.Add(m);
            }

            // First in the chain: the vanilla glyphs for whatever our bake lacks.
            asset.fallbackFontAssets ??= new List<TMProOld.TMP_FontAsset>();
            // Index 0 puts the vanilla glyphs ahead of any other fallback, so characters our bake
            // lacks still render in the vanilla style. EnsureShadowFirst restores this order.
            asset.fallbackFontAssets.Insert(0, shadow);

            // The record is stored only after the whole replacement succeeded; earlier returns
            // leave no record and nothing to restore.
            _targets[asset.GetInstanceID()] = record;

            var sideInfo = uncovered > 0 || packFailed > 0
                ? $" ({uncovered} not in font, {packFailed} pack/render failures)"
                : "";
            Plugin.Logger.LogInfo($"[Font] Replaced '{asset.name}' (target '{target}') with '{Path.GetFileName(file)}': " +
                $"{glyphs.Count} of {corpus.Count} glyph(s) " +
                $"into {atlasSize}x{atlasSize} at {pt} pt, spread {padding} px, " +
                $"{record.Retargeted.Count} shared material(s) retargeted, {sw.ElapsedMilliseconds} ms{sideInfo}");
            return true;
        }

        /// <summary>
        /// Put the vanilla asset back: atlas, face, glyphs, kerning and the
        /// retargeted materials' atlas; the shadow leaves the fallback list.
        /// Our atlas, the shadow and its material go to the graveyard.
        /// When the vanilla atlas is gone, the shadow copy takes its place
        /// and stays.
        /// </summary>
        private static void RestoreTarget(TargetRecord rec)
        {
            // The record leaves the map first, so EnsureShadowFirst stops treating the asset as
            // replaced.
            _targets.Remove(rec.Asset.GetInstanceID());
            var asset = rec.Asset;
            var restoredAtlas = rec.VanillaAtlas;

            // When the vanilla atlas has been destroyed, the shadow copy becomes the asset's atlas
            // and is kept out of the graveyard.
            bool protectedRestore = restoredAtlas == null && rec.ShadowAtlas != null;
            if (protectedRestore) restoredAtlas = rec.ShadowAtlas;

            // A destroyed asset skips the write-back, but its materials and retired objects are
            // still handled below.
            if (asset != null)
            {
                asset.atlas = restoredAtlas;
                asset.AddFaceInfo(CloneFace(rec.VanillaFace));
                asset.AddGlyphInfo(rec.VanillaGlyphs);
                asset.AddKerningInfo(rec.VanillaKerning ?? new TMProOld.KerningTable());
                asset.ReadFontDefinition();
                if (asset.material != null)
                    SetAtlasOnMaterial(asset.material, restoredAtlas, rec.VanillaTexW, rec.VanillaTexH, rec.VanillaGradient);
                if (asset.fallbackFontAssets != null && rec.Shadow != null) asset.fallbackFontAssets.Remove(rec.Shadow);
            }
            // Destroyed materials are skipped; live ones get the same vanilla atlas, size and
            // gradient as the asset's material.
            foreach (var m in rec.Retargeted)
                if (m != null)
                    SetAtlasOnMaterial(m, restoredAtlas, rec.VanillaTexW, rec.VanillaTexH, rec.VanillaGradient);

            // The shadow and its material go to the graveyard and are destroyed at the next
            // Reload, not now.
            if (rec.Shadow != null)
            {
                if (rec.Shadow.material != null) _graveyard.Add(rec.Shadow.material);
                _graveyard.Add(rec.Shadow);
            }
            if (rec.ShadowAtlas != null && !protectedRestore) _graveyard.Add(rec.ShadowAtlas);
            if (rec.OurAtlas != null) _graveyard.Add(rec.OurAtlas);

            // The counts and names below are for the log only; -1 means the asset or its
            // dictionary is gone.
            var glyphCount = asset != null && asset.characterDictionary != null
                ? asset.characterDictionary.Count
                : -1;
            var atlasInfo = asset != null && asset.atlas != null
                ? $"{asset.atlas.name} {asset.atlas.width}x{asset.atlas.height}"
                : "(no atlas)";
            var materialTexture = asset != null && asset.material != null && asset.material.mainTexture != null
                ? asset.material.mainTexture.name
                : "(no material texture)";
            Plugin.Logger.LogInfo($"[Font] Restored '{(asset != null ? asset.name : "(destroyed asset)")}' (target '{rec.Target}')" +
                (protectedRestore ? "; the game's atlas was gone, the shadow copy stays" : "") +
                $": {glyphCount} glyph(s) (vanilla record {rec.VanillaGlyphs?.Length ?? 0}), atlas {atlasInfo}, material texture {materialTexture}, " +
                $"{rec.Retargeted.Count} shared material(s) put back.");
        }

        /// <summary>
        /// Square atlas: width and height both take size.
        /// </summary>
        private static void SetAtlasOnMaterial(Material m, Texture atlas, float size, float gradient) =>
            SetAtlasOnMaterial(m, atlas, size, size, gradient);

        /// <summary>
        /// Only properties the shader has are set, so a material without them just gets the
        /// texture.
        /// </summary>
        private static void SetAtlasOnMaterial(Material m, Texture atlas, float w, float h, float gradient)
        {
            m.SetTexture("_MainTex", atlas);
            if (m.HasProperty("_TextureWidth")) m.SetFloat("_TextureWidth", w);
            if (m.HasProperty("_TextureHeight")) m.SetFloat("_TextureHeight", h);
            if (m.HasProperty("_GradientScale")) m.SetFloat("_GradientScale", gradient);
        }

        // ── Runtime charset fallback ──

        private static void ReloadFallback()
        {
            // Without the reflected baker the fallback path does nothing and leaves injected
            // assets as they are.
            if (!InitBridge())
                return;

            // With fallback off, the bake state is cleared and our assets are removed from the
            // global list; text refreshes only if any were actually in it.
            if (!Plugin.Config.FontFallbackEnabled)
            {
                _bakedCharset = null;
                _bakedFontFiles = null;
                if (RemoveInjected() > 0) RefreshAllText();
                return;
            }
            var files = DiscoverFontFiles();
            // Replacement text plus seen characters that no live font covers; characters already
            // renderable are not baked again.
            var charset = ComputeCharset();
            var bitmap = Plugin.Config.FontFallbackBitmapMode;

            // Delta path: same files and settings, and our assets are still
            // injected — only the characters not baked yet need work.
            bool deltaPossible =
                _ourAssets.Count > 0 &&
                _bakedCharset != null &&
                _bakedFontFiles != null &&
                bitmap == _bakedBitmapMode &&
                Mathf.Approximately(Plugin.Config.FontFallbackScale, _bakedScale) &&
                Stamps(files).SequenceEqual(_bakedFontFiles, StringComparer.OrdinalIgnoreCase) &&
                StillInjected();

            // Every needed codepoint was already attempted, so there is no work.
            if (deltaPossible && _bakedCharset.IsSupersetOf(charset))
                return;

            // New characters are baked into supplementary assets appended to
            // the chain; past 32 assets the whole set is rebuilt instead.
            if (deltaPossible && _ourAssets.Count < 32)
            {
                var delta = new HashSet<uint>(charset);
                delta.ExceptWith(_bakedCharset);
                // SDF deltas need a live template too; without one this returns quietly and the
                // next reload tries again.
                var deltaTemplate = bitmap ? null : FindLiveSdfMaterialTemplate();
                if (!bitmap && deltaTemplate == null)
                    return;
                int before = _ourAssets.Count;
                foreach (var path in files)
                {
                    // Each file is baked for the whole delta, so a codepoint two files both have
                    // gets a glyph in both supplementary assets.
                    var supp = BakeFontAsset(path, delta, deltaTemplate, bitmap);
                    if (supp != null) _ourAssets.Add(supp);
                }
                FontEngine.UnloadAllFontFaces();
                _loadedFaceBytes = null;
                // No file produced a glyph. The delta still joins the baked set, so later reloads
                // treat it as done.
                if (_ourAssets.Count == before)
                {
                    // No file covers these: record them so they are not
                    // rebaked on every reload.
                    _bakedCharset.UnionWith(delta);
                    Plugin.Logger.LogInfo($"[Font] {delta.Count} rendered codepoint(s) not coverable by the fallback font(s) — recorded, no future rebake for them.");
                    return;
                }
                // InjectIntoGlobalFallbacks replaces all our entries with the current list. When
                // it fails, the delta is not recorded as baked, so the next reload computes it
                // again.
                if (InjectIntoGlobalFallbacks())
                {
                    _bakedCharset.UnionWith(delta);
                    Plugin.Logger.LogInfo($"[Font] Delta-baked {delta.Count} new codepoint(s) " +
                        $"into {_ourAssets.Count - before} supplementary asset(s) — " +
                        $"chain now {_ourAssets.Count} asset(s), {_bakedCharset.Count} codepoint(s) attempted.");
                    RefreshAllText();
                }
                return;
            }

            // Full rebake.
            _bakedCharset = null;
            _bakedFontFiles = null;
            var removed = RemoveInjected();

            // No fallback files: only the removal matters, and text refreshes if assets were taken
            // out.
            if (files.Count == 0)
            {
                if (removed > 0) RefreshAllText();
                return;
            }
            // With files present but nothing to render, no asset is built, since BakeGlyphs would
            // return empty atlases.
            if (charset.Count == 0)
            {
                Plugin.Logger.LogInfo("[Font] Fallback fonts present but no non-ASCII replacement text loaded — nothing to bake yet.");
                if (removed > 0) RefreshAllText();
                return;
            }

            // SDF bakes need a live game font material as the clone template;
            // bitmap bakes build their own material from the stock bitmap shader.
            Material template = bitmap ? null : FindLiveSdfMaterialTemplate();
            if (!bitmap && template == null)
            {
                if (!_warnedNoTemplate)
                {
                    _warnedNoTemplate = true;
                    Plugin.Logger.LogWarning("[Font] No live SDF font material found to clone yet — will retry on next reload.");
                }
                return;
            }

            // One asset per file, in discovery order; files with no glyph of the charset return
            // null and are left out.
            foreach (var path in files)
            {
                var asset = BakeFontAsset(path, charset, template, bitmap);
                if (asset != null) _ourAssets.Add(asset);
            }
            FontEngine.UnloadAllFontFaces();
            _loadedFaceBytes = null;

            // Bake state is recorded only after injection succeeds. Otherwise _bakedCharset stays
            // null and the next reload takes the full path again.
            if (_ourAssets.Count > 0 && InjectIntoGlobalFallbacks())
            {
                _bakedCharset = charset;
                _bakedFontFiles = Stamps(files);
                _bakedBitmapMode = bitmap;
                _bakedScale = Plugin.Config.FontFallbackScale;
                Plugin.Logger.LogInfo($"[Font] Injected {_ourAssets.Count} fallback font(s) " +
                    $"covering {charset.Count} codepoint(s) into TMP_Settings.fallbackFontAssets.");
                RefreshAllText();
            }
        }

        private static bool StillInjected()
        {
            // False when settings or the list are missing, so the delta check fails and a full
            // rebake follows.
            var list = TMProOld.TMP_Settings.instance != null ? TMProOld.TMP_Settings.fallbackFontAssets : null;
            if (list == null) return false;
            foreach (var a in _ourAssets)
                if (a == null || !list.Contains(a)) return false;
            return true;
        }

        // ── FontEngine bridge (TMP's native glyph baker, called from C#) ──

        /// <summary>FontEngine.TryAddGlyphToTexture (internal) resolved once
        /// by exact signature; baking is off when it can't be found.</summary>
        private static bool InitBridge()
        {
            // Memoised: later calls return the first lookup's result without logging again.
            if (_bridgeInit) return _tryAddGlyphToTexture != null;
            _bridgeInit = true;
            // Looked up by exact parameter list; a FontEngine whose signature differs gives null
            // and turns baking off.
            _tryAddGlyphToTexture = AccessTools.Method(
                typeof(FontEngine), "TryAddGlyphToTexture",
                new[]
                {
                    typeof(uint), typeof(int), typeof(GlyphPackingMode), typeof(List<GlyphRect>),
                    typeof(List<GlyphRect>), typeof(GlyphRenderMode), typeof(Texture2D),
                    typeof(Glyph).MakeByRefType()
                });
            if (_tryAddGlyphToTexture == null)
                Plugin.Logger.LogWarning("[Font] FontEngine.TryAddGlyphToTexture not resolvable — fallback font baking unavailable on this game build.");
            return _tryAddGlyphToTexture != null;
        }

        // ── Discovery + charset ─────────────────────────────────

        private static List<string> DiscoverFontFiles()
        {
            // Order is pack _fallback folders, then the base install's, then named fonts; a path
            // already present is not added twice.
            List<string> result = new();
            // Packs first, the base install's fallback fonts last.
            foreach (var packPath in PackManager.ActivePackPaths)
                AddFontsFrom(Path.Combine(packPath, "Fonts", "_fallback"), result);
            AddFontsFrom(Path.Combine(Plugin.BasePath, "Fonts", "_fallback"), result);
            foreach (var path in _named.Values)
                if (!result.Contains(path)) result.Add(path);
            return result;
        }

        /// <summary>
        /// Only the folder's own files are read, not subfolders. Sorting without case keeps the
        /// order, and with it the stamps, stable between reloads.
        /// </summary>
        private static void AddFontsFrom(string dir, List<string> result)
        {
            if (!Directory.Exists(dir)) return;
            foreach (var f in Directory.GetFiles(dir)
                         .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) ||
                                     f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                         .OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (!result.Contains(f)) result.Add(f);
            }
        }

        /// <summary>
        /// Every non-ASCII codepoint the loaded replacement text dictionaries
        /// use — the pack's own codepage, and thus everything a fallback
        /// font needs to provide.
        /// </summary>
        private static HashSet<uint> ReplacementTextCharset()
        {
            HashSet<uint> set = new();
            // Collects codepoints of 0x80 and above; a valid surrogate pair gives one codepoint,
            // and an unpaired surrogate is added as its own value.
            void Add(string value)
            {
                if (string.IsNullOrEmpty(value)) return;
                for (int i = 0; i < value.Length; i++)
                {
                    char c = value[i];
                    if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                    {
                        set.Add((uint)char.ConvertToUtf32(c, value[++i]));
                    }
                    else if (c >= 0x80)
                    {
                        set.Add(c);
                    }
                }
            }
            // Walks every cached value of every table of every index in DialogueHandler.TextCache.
            foreach (var index in DialogueHandler.TextCache.Values)
            foreach (var table in index.Values)
            foreach (var value in table.Values)
                Add(value);
            return set;
        }

        /// <summary>
        /// Fallback charset: all replacement-text codepoints plus only those seen characters no
        /// live asset already maps.
        /// </summary>
        private static HashSet<uint> ComputeCharset()
        {
            HashSet<uint> set = ReplacementTextCharset();

            // Runtime-seen characters that no live game font covers.
            if (_seenChars.Count > 0)
            {
                // Coverage is built only when seen characters exist, since it scans every loaded
                // font asset.
                var coverage = BuildLiveCoverage();
                foreach (var c in _seenChars)
                    if (!coverage.Contains((int)c)) set.Add(c);
            }
            return set;
        }

        /// <summary>
        /// Union of all loaded font-asset character dictionaries, excluding
        /// our own injected assets.
        /// </summary>
        private static HashSet<int> BuildLiveCoverage()
        {
            HashSet<int> set = new();
            foreach (var fa in Resources.FindObjectsOfTypeAll<TMProOld.TMP_FontAsset>())
            {
                // Shadows and replaced assets are not excluded here, so characters they hold count
                // as covered.
                if (fa == null || fa.material == null || fa.name.StartsWith(AssetPrefix, StringComparison.Ordinal))
                    continue;
                var dict = fa.characterDictionary;
                if (dict == null) continue;
                foreach (var key in dict.Keys)
                    set.Add(key);
            }
            return set;
        }

        // ── Baking ──────────────────────────────────────────────

        /// <summary>
        /// Bakes one fallback font file into a TMP font asset. A file named
        /// `Name@s1.2.ttf` carries its own scale (0.5–1.5).
        /// </summary>
        private static TMProOld.TMP_FontAsset BakeFontAsset(string path, HashSet<uint> charset, Material sdfTemplate, bool bitmap)
        {
            // Fallback point size is held to 24–128, a narrower range than the 24–256 used for
            // targeted replacements.
            var pt = Mathf.Clamp(Plugin.Config.FontFallbackPointSize, 24, 128);
            // Fallbacks always use the fixed Padding, unlike targeted bakes, which derive padding
            // from the vanilla material.
            var baked = BakeGlyphs(path, pt, Padding, charset, bitmap, AssetPrefix + Path.GetFileNameWithoutExtension(path) + "_Atlas");
            if (baked == null) return null;
            var (atlas, glyphs, _, atlasSize, uncovered, packFailed) = baked;
            if (glyphs.Count == 0)
            {
                Plugin.Logger.LogWarning($"[Font] '{Path.GetFileName(path)}' covered none of the {charset.Count} needed codepoint(s) — skipped.");
                _graveyard.Add(atlas);
                return null;
            }

            // Reads the face BakeGlyphs just loaded, so this must stay before any other face load.
            var face = FontEngine.GetFaceInfo();
            var scale = Plugin.Config.FontFallbackScale;
            var name = Path.GetFileNameWithoutExtension(path);
            var at = name.LastIndexOf("@s", StringComparison.OrdinalIgnoreCase);
            if (at > 0 && float.TryParse(name.Substring(at + 2), NumberStyles.Float, CultureInfo.InvariantCulture, out var fileScale))
            {
                scale = Mathf.Clamp(fileScale, 0.5f, 1.5f);
                name = name.Substring(0, at);
            }
            // Metrics come from the loaded face at the bake point size; the face name drops the
            // scale suffix, though asset and material names keep it.
            TMProOld.FaceInfo info = new()
            {
                Name = name,
                PointSize = face.pointSize,
                Scale = scale,
                LineHeight = face.lineHeight,
                Baseline = face.baseline,
                Ascender = face.ascentLine,
                Descender = face.descentLine,
                CapHeight = face.capLine,
                Padding = Padding,
                AtlasWidth = atlasSize,
                AtlasHeight = atlasSize,
                Underline = face.underlineOffset,
                UnderlineThickness = face.underlineThickness,
                TabWidth = face.tabWidth,
                SubSize = 0.5f,
                SuperscriptOffset = face.ascentLine,
                SubscriptOffset = face.underlineOffset
            };

            Material material;
            if (bitmap)
            {
                // Tries the standard bitmap shader, then the mobile one; without either, the bake
                // is dropped and its atlas retired.
                var shader = Shader.Find("TextMeshPro/Bitmap") ?? Shader.Find("TextMeshPro/Mobile/Bitmap");
                if (shader == null)
                {
                    Plugin.Logger.LogWarning("[Font] No TMP bitmap shader found — cannot build bitmap-mode fallback.");
                    _graveyard.Add(atlas);
                    return null;
                }
                material = new Material(shader);
            }
            else
            {
                // Gradient scale 6 is Padding + 1 for the fixed padding of 5; texture size matches
                // the square atlas.
                material = new Material(sdfTemplate);
                material.SetFloat("_GradientScale", 6f);
                material.SetFloat("_TextureWidth", atlasSize);
                material.SetFloat("_TextureHeight", atlasSize);
            }
            material.name = AssetPrefix + Path.GetFileNameWithoutExtension(path) + "_Mat";
            // The flag keeps the material through unused-asset unloads while only the global list
            // references it.
            material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            material.SetTexture("_MainTex", atlas);

            var asset = ScriptableObject.CreateInstance<TMProOld.TMP_FontAsset>();
            asset.name = AssetPrefix + Path.GetFileNameWithoutExtension(path);
            asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
            asset.fontAssetType = bitmap
                ? TMProOld.TMP_FontAsset.FontAssetTypes.Bitmap
                : TMProOld.TMP_FontAsset.FontAssetTypes.SDF;
            // Each fallback asset gets an empty chain of its own.
            asset.fallbackFontAssets = new List<TMProOld.TMP_FontAsset>();
            asset.atlas = atlas;
            asset.material = material;
            asset.AddFaceInfo(info);
            asset.AddGlyphInfo(glyphs.ToArray());
            asset.AddKerningInfo(new TMProOld.KerningTable());
            asset.ReadFontDefinition();

            var sideInfo = uncovered > 0 || packFailed > 0
                ? $" ({uncovered} not in font, {packFailed} pack/render failures)"
                : "";
            Plugin.Logger.LogInfo($"[Font] Baked '{Path.GetFileName(path)}': {glyphs.Count} glyph(s) into {atlasSize}x{atlasSize} {(bitmap ? "bitmap" : "SDF")} atlas{sideInfo}.");
            return asset;
        }

        /// <summary>
        /// Picks the first matching asset in FindObjectsOfTypeAll order. Shadows are not excluded,
        /// so which material serves as template depends on that order.
        /// </summary>
        private static Material FindLiveSdfMaterialTemplate()
        {
            foreach (var fa in Resources.FindObjectsOfTypeAll<TMProOld.TMP_FontAsset>())
            {
                if (fa == null || fa.material == null || fa.name.StartsWith(AssetPrefix, StringComparison.Ordinal) ||
                    fa.fontAssetType != TMProOld.TMP_FontAsset.FontAssetTypes.SDF)
                    continue;
                return fa.material;
            }
            return null;
        }

        private static bool InjectIntoGlobalFallbacks()
        {
            var settings = TMProOld.TMP_Settings.instance;
            // Without TMP settings nothing is injected, and the callers retry on their next
            // reload.
            if (settings == null)
            {
                Plugin.Logger.LogWarning("[Font] TMP_Settings.instance is null — cannot inject (will retry on next reload).");
                return false;
            }
            var list = TMProOld.TMP_Settings.fallbackFontAssets;
            if (list == null)
            {
                list = new List<TMProOld.TMP_FontAsset>();
                // The private field is set through reflection when the public list is null;
                // success is checked by reading the property again.
                AccessTools.Field(typeof(TMProOld.TMP_Settings), "m_fallbackFontAssets")?.SetValue(settings, list);
                if (TMProOld.TMP_Settings.fallbackFontAssets == null)
                {
                    Plugin.Logger.LogWarning("[Font] Could not initialize TMP_Settings.m_fallbackFontAssets.");
                    return false;
                }
            }
            // Our previous entries are dropped and the current list appended, so our assets always
            // come after the game's own fallbacks and in _ourAssets order.
            list.RemoveAll(f => f != null && f.name.StartsWith(AssetPrefix, StringComparison.Ordinal));
            list.AddRange(_ourAssets);
            return true;
        }

        /// <summary>
        /// The returned count covers only entries removed from the global list; callers refresh
        /// text only when it is non-zero.
        /// </summary>
        private static int RemoveInjected()
        {
            var removed = 0;
            var list = TMProOld.TMP_Settings.instance != null ? TMProOld.TMP_Settings.fallbackFontAssets : null;
            if (list != null)
                removed = list.RemoveAll(f => f != null && f.name.StartsWith(AssetPrefix, StringComparison.Ordinal));
            foreach (var a in _ourAssets)
            {
                if (a == null) continue;
                if (a.atlas != null) _graveyard.Add(a.atlas);
                if (a.material != null) _graveyard.Add(a.material);
                // Every tracked asset is retired with its atlas and material, whether or not it
                // was still in the list.
                _graveyard.Add(a);
            }
            _ourAssets.Clear();
            return removed;
        }

        private static void RefreshAllText()
        {
            var sw = Stopwatch.StartNew();
            var count = 0;
            foreach (var text in Resources.FindObjectsOfTypeAll<TMProOld.TMP_Text>())
            {
                // Inactive texts are skipped; they are not refreshed here.
                if (text == null || !text.gameObject.activeInHierarchy) continue;
                text.ForceMeshUpdate();
                count++;
            }
            if (sw.ElapsedMilliseconds >= 20)
                Plugin.Logger.LogInfo($"[Font] Refreshed {count} text(s) in {sw.ElapsedMilliseconds} ms");
        }

        // Smallest power of two (from 64) that holds two cells.
        private static int ScratchSize(int cell)
        {
            // Example: a 67 px cell needs 134, so 64 doubles to 256; a 20 px cell stays at 64.
            var size = 64;
            while (size < cell * 2) size *= 2;
            return size;
        }

        /// <summary>
        /// Renders one glyph into the scratch texture and returns its ring
        /// (the glyph rect plus padding, clipped to the scratch).
        /// Returns 0 when drawn, 1 when the font has no such glyph, 2 when
        /// packing or rendering failed.
        /// </summary>
        private static int RenderGlyph(uint unicode, int padding,
            GlyphRenderMode mode, Texture2D scratch, int scratchSize,
            List<GlyphRect> freeRects, List<GlyphRect> usedRects,
            out GlyphRing ring)
        {
            ring = default;
            // Index 0 is the font's missing-glyph slot and counts as not in the font, like a
            // failed lookup.
            if (!FontEngine.TryGetGlyphIndex(unicode, out var index) || index == 0u)
                return 1;

            // The free list is reset to one full-scratch rectangle each call, so every glyph is
            // placed afresh in the same scratch texture.
            freeRects.Clear();
            freeRects.Add(new GlyphRect(0, 0, scratchSize, scratchSize));
            usedRects.Clear();
            // The last slot is the by-ref Glyph. Invoke writes the rendered glyph back into
            // args[7], which is read below.
            object[] args = { index, padding, GlyphPackingMode.BestShortSideFit, freeRects, usedRects, mode, scratch, null };
            bool ok;
            try
            {
                ok = (bool)_tryAddGlyphToTexture.Invoke(null, args);
            }
            catch (TargetInvocationException tie)
            {
                Plugin.Logger.LogWarning($"[Font] Glyph render failed for U+{unicode:X4}: {tie.InnerException?.Message}");
                return 2;
            }
            if (!ok) return 2;

            Glyph g = (Glyph)args[7];
            var r = g.glyphRect;
            ring.Glyph = g;
            // Widens the glyph rect by the padding, clipped to the scratch. Example: rect (5, 5,
            // 30x40), padding 5 and scratch 64 give ring (0, 0, 40x50).
            ring.X = Math.Max(0, r.x - padding);
            ring.Y = Math.Max(0, r.y - padding);
            ring.W = Math.Min(scratchSize, r.x + r.width + padding) - ring.X;
            ring.H = Math.Min(scratchSize, r.y + r.height + padding) - ring.Y;
            return 0;
        }

        /// <summary>
        /// The TMP glyph record for a ring placed at (x, y) in an atlas of
        /// the given size; TMP's glyph y runs from the top.
        /// </summary>
        private static TMProOld.TMP_Glyph MakeGlyph(uint unicode, in GlyphRing ring, int x, int y, int size)
        {
            // Turns a ring placed at atlas (x, y) into a TMP glyph whose y is measured from the
            // top.
            var rect = ring.Glyph.glyphRect;
            var metrics = ring.Glyph.metrics;
            // Adds the glyph's offset inside its ring: ring.X 0 with rect.x 5, placed at x 9, puts
            // the glyph at 14.
            var glyphX = x + (rect.x - ring.X);
            // Example: glyphY 14 and height 40 in a 512 atlas give TMP y = 512 − 14 − 40 = 458.
            var glyphY = y + (rect.y - ring.Y);
            return new TMProOld.TMP_Glyph
            {
                id = (int)unicode,
                x = glyphX,
                y = size - glyphY - rect.height,
                width = rect.width,
                height = rect.height,
                xOffset = metrics.horizontalBearingX,
                yOffset = metrics.horizontalBearingY,
                xAdvance = metrics.horizontalAdvance,
                scale = 1f
            };
        }

        /// <summary>
        /// Adds the wanted characters a replaced asset doesn't cover yet to
        /// its atlas, in the free space left by the shelf packer.
        /// </summary>
        private static bool ExtendTarget(TargetRecord rec, HashSet<uint> wanted)
        {
            // Records whose asset, atlas or packer is gone are skipped.
            if (rec.Asset == null || rec.OurAtlas == null || rec.Shelf == null) return false;
            List<uint> missing = new();
            foreach (var c in wanted)
                if (!rec.BakedCorpus.Contains(c)) missing.Add(c);
            if (missing.Count == 0) return false;
            // Missing characters join BakedCorpus before rendering, so ones the font lacks or that
            // do not fit are not retried on later extends.
            rec.BakedCorpus.UnionWith(missing);

            // The new glyphs are copied into the atlas on the GPU, so without basic CopyTexture
            // support they stay with the shadow and global chain.
            if ((SystemInfo.copyTextureSupport & CopyTextureSupport.Basic) == 0)
            {
                Plugin.Logger.LogWarning($"[Font] '{rec.Asset.name}': no CopyTexture support; {missing.Count} new character(s) stay with the fallback chain.");
                return false;
            }

            var sw = Stopwatch.StartNew();
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(rec.File);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Plugin.Logger.LogWarning($"[Font] Could not read font file '{Path.GetFileName(rec.File)}': {e.Message}");
                return false;
            }
            // Held until the pass unloads its faces, as with full bakes.
            _loadedFaceBytes = bytes;
            if (FontEngine.InitializeFontEngine() != FontEngineError.Success ||
                FontEngine.LoadFontFace(bytes, rec.PointSize) != FontEngineError.Success)
            {
                Plugin.Logger.LogWarning($"[Font] Could not load font face: {Path.GetFileName(rec.File)}");
                return false;
            }

            // Scratch sized from the record's point size, padding and gutter, the same cell that
            // BakeGlyphs used for this atlas.
            var scratchSize = ScratchSize(rec.PointSize + rec.Padding * 2 + rec.Shelf.Gutter);
            var scratch = new Texture2D(scratchSize, scratchSize, TextureFormat.Alpha8, false);
            List<GlyphRect> freeRects = new(1);
            List<GlyphRect> usedRects = new(1);
            int added = 0, notInFont = 0, atlasFull = 0;
            foreach (var c in missing.OrderBy(u => u))
            {
                // Render failures and missing glyphs are both counted as not in the font here.
                if (RenderGlyph(c, rec.Padding, GlyphRenderMode.SDFAA, scratch, scratchSize, freeRects, usedRects, out var ring) != 0)
                {
                    notInFont++;
                    continue;
                }
                if (!rec.Shelf.TryPlace(ring.W, ring.H, out var x, out var y))
                {
                    atlasFull++;
                    continue;
                }
                // Uploads the scratch pixels to the GPU so the GPU-side copy below reads the glyph
                // just rendered.
                scratch.Apply(false, false);
                // A GPU copy is needed because BakeGlyphs marked the atlas no longer readable, so
                // its CPU data cannot be written.
                Graphics.CopyTexture(scratch, 0, 0, ring.X, ring.Y, ring.W, ring.H, rec.OurAtlas, 0, 0, x, y);
                rec.Glyphs.Add(MakeGlyph(c, in ring, x, y, rec.Shelf.Size));
                added++;
            }
            UnityEngine.Object.Destroy(scratch);

            if (added > 0)
            {
                // The whole glyph list is re-added and the definition re-read, so the asset's
                // lookup holds old and new glyphs.
                rec.Asset.AddGlyphInfo(rec.Glyphs.ToArray());
                rec.Asset.ReadFontDefinition();
            }
            var fullInfo = atlasFull > 0 ? $", {atlasFull} left out: atlas full" : "";
            Plugin.Logger.LogInfo($"[Font] Extended '{rec.Asset.name}' by {added} glyph(s) ({notInFont} not in font{fullInfo}), {sw.ElapsedMilliseconds} ms");
            return added > 0;
        }

        /// <summary>
        /// Renders the charset of one font file into a fresh Alpha8 atlas,
        /// sized (512–8192) to hold the charset with some slack.
        /// </summary>
        private static Bake BakeGlyphs(string path, int pointSize, int padding, HashSet<uint> charset, bool bitmap, string atlasName)
        {
            // Returns null on any load failure; otherwise a Bake that may hold zero glyphs, which
            // callers check.
            if (FontEngine.InitializeFontEngine() != FontEngineError.Success)
            {
                Plugin.Logger.LogWarning("[Font] FontEngine failed to initialize.");
                return null;
            }
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Plugin.Logger.LogWarning($"[Font] Could not read font file '{Path.GetFileName(path)}': {e.Message}");
                return null;
            }
            _loadedFaceBytes = bytes;
            if (FontEngine.LoadFontFace(bytes, pointSize) != FontEngineError.Success)
            {
                Plugin.Logger.LogWarning($"[Font] Could not load font face: {Path.GetFileName(path)} ({bytes.Length >> 10} KB; not a font FreeType accepts?)");
                return null;
            }

            // Example: padding 5 gives gutter 9, and at 48 pt the cell is 48 + 10 + 9 = 67 px.
            var gutter = padding + 4;
            var cell = pointSize + padding * 2 + gutter;
            var size = 512;
            // Doubles from 512 until the grid holds the charset plus 15%. For 300 characters (need
            // 345) with 67 px cells, 512 holds 49 and 1024 holds 225, so 2048 holding 900 is
            // chosen; 8192 is the cap.
            for (; size < 8192; size *= 2)
            {
                var perRow = size / cell;
                if (perRow * perRow >= charset.Count * 1.15f) break;
            }

            var scratchSize = ScratchSize(cell);
            var scratch = new Texture2D(scratchSize, scratchSize, TextureFormat.Alpha8, false);
            // A view of the scratch texture's CPU data; the row copies below read it after each
            // render.
            var scratchData = scratch.GetRawTextureData<byte>();
            var atlas = new Texture2D(size, size, TextureFormat.Alpha8, false)
            {
                name = atlasName, hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            atlas.filterMode = FilterMode.Bilinear;
            atlas.wrapMode = TextureWrapMode.Clamp;
            // Starts zero-filled, so space between glyphs stays empty in both SDF and bitmap
            // modes.
            atlas.LoadRawTextureData(new byte[size * size]);
            var atlasData = atlas.GetRawTextureData<byte>();

            // Bitmap mode renders smoothed coverage; SDF mode renders distance fields.
            var mode = bitmap ? GlyphRenderMode.SMOOTH : GlyphRenderMode.SDFAA;
            List<GlyphRect> freeRects = new(1);
            List<GlyphRect> usedRects = new(1);
            List<TMProOld.TMP_Glyph> glyphs = new(charset.Count);
            Shelf shelf = new(size, gutter);
            int uncovered = 0, packFailed = 0;
            // Codepoints go in ascending order, so the same charset packs the same way each time.
            foreach (var c in charset.OrderBy(u => u))
            {
                var result = RenderGlyph(c, padding, mode, scratch, scratchSize, freeRects, usedRects, out var ring);
                if (result == 1)
                {
                    uncovered++;
                    continue;
                }
                if (result == 2)
                {
                    packFailed++;
                    continue;
                }
                if (!shelf.TryPlace(ring.W, ring.H, out var x, out var y))
                {
                    packFailed++;
                    continue;
                }
                for (var row = 0; row < ring.H; row++)
                    NativeArray<byte>.Copy(scratchData, (ring.Y + row) * scratchSize + ring.X, atlasData, (y + row) * size + x, ring.W);
                glyphs.Add(MakeGlyph(c, in ring, x, y, size));
            }
            UnityEngine.Object.Destroy(scratch);
            // Uploads the atlas and drops its CPU copy, which is why extends later copy on the
            // GPU.
            atlas.Apply(false, true);
            return new Bake(atlas, glyphs, shelf, size, uncovered, packFailed);
        }

        /// <summary>
        /// Returns a new instance, so later edits to padding or atlas size do not reach the stored
        /// vanilla face.
        /// </summary>
        private static TMProOld.FaceInfo CloneFace(TMProOld.FaceInfo f) => new()
        {
            Name = f.Name,
            PointSize = f.PointSize,
            Scale = f.Scale,
            CharacterCount = f.CharacterCount,
            LineHeight = f.LineHeight,
            Baseline = f.Baseline,
            Ascender = f.Ascender,
            CapHeight = f.CapHeight,
            Descender = f.Descender,
            CenterLine = f.CenterLine,
            SuperscriptOffset = f.SuperscriptOffset,
            SubscriptOffset = f.SubscriptOffset,
            SubSize = f.SubSize,
            Underline = f.Underline,
            UnderlineThickness = f.UnderlineThickness,
            TabWidth = f.TabWidth,
            Padding = f.Padding,
            AtlasWidth = f.AtlasWidth,          AtlasHeight = f.AtlasHeight
        };

        // ── Coexistence with other font mods ──
        private static bool _coexistenceWarned;
        /// <summary>
        /// Signature of the last logged live-asset picture; the list is logged again only when it
        /// differs.
        /// </summary>
        private static string _lastLiveSignature;

        private static void WarnCoexistenceOnce()
        {
            // Runs once per session, on the first pass that has target files.
            if (_coexistenceWarned) return;
            _coexistenceWarned = true;
            foreach (var (key, info) in Chainloader.PluginInfos)
            {
                var id = key;
                var name = info?.Metadata?.Name ?? key;
                // Matches the plugin id or name by substring, ignoring case; every match gets its
                // own warning.
                var clash =
                    id.IndexOf("FontsInject", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    id.IndexOf("CustomFont", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("FontsInject", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("CustomFont", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!clash) continue;
                Plugin.Logger.LogWarning($"[Font] '{name}' also replaces fonts. A targeted Stitchwork font and that mod write the same slot; the last writer wins.");
            }
        }

        /// <summary>
        /// Logs the live font assets (with their language slots and fallback
        /// chains) and the global fallback chain, only when that picture
        /// changed. Returns the picture's signature.
        /// </summary>
        private static string LogLiveAssetsIfChanged()
        {
            // Counts how many components hold each asset per slot, logged like "default×3".
            Dictionary<TMProOld.TMP_FontAsset, Dictionary<string, int>> assigned = new();
            foreach (var c in Resources.FindObjectsOfTypeAll<ChangeFontByLanguage>())
            {
                if (c == null) continue;
                foreach (var alias in SlotAliases)
                {
                    var fa = SlotOf(c, alias);
                    if (fa == null) continue;
                    if (!assigned.TryGetValue(fa, out var slots)) { assigned[fa] = slots = new(); }
                    slots.TryGetValue(alias, out var n);
                    slots[alias] = n + 1;
                }
            }
            List<string> lines = new();
            foreach (var fa in Resources.FindObjectsOfTypeAll<TMProOld.TMP_FontAsset>())
            {
                // Shadows and fallback assets are left out of the live list and so out of the
                // signature.
                if (fa == null || IsOurs(fa)) continue;
                var glyphs = fa.characterDictionary != null ? fa.characterDictionary.Count : 0;
                var role = assigned.TryGetValue(fa, out var slots)
                    ? string.Join(", ", slots.Select(kv => $"{kv.Key}×{kv.Value}"))
                    : "no language slot";
                var chain = fa.fallbackFontAssets != null && fa.fallbackFontAssets.Count > 0
                    ? "; falls back to " + string.Join(", ", fa.fallbackFontAssets.Where(f => f != null).Select(f => $"'{f.name}'"))
                    : "";
                lines.Add($"'{fa.name}' ({glyphs} glyphs; {role}{chain})");
            }
            var list = TMProOld.TMP_Settings.instance != null ? TMProOld.TMP_Settings.fallbackFontAssets : null;
            if (list != null && list.Count > 0)
                lines.Add("global fallback chain: " + string.Join(", ", list.Where(f => f != null).Select(f => $"'{f.name}'")));
            // Joined lines form the signature; any change in glyph counts, slots or chains counts
            // as a new picture.
            var signature = string.Join("|", lines);
            if (signature != _lastLiveSignature)
            {
                _lastLiveSignature = signature;
                Plugin.Logger.LogInfo($"[Font] Live font assets ({lines.Count}): {string.Join(" · ", lines)}");
            }
            return signature;
        }

        // ── Scene-load passes ──
        // Font assets can appear with a scene, so targeted replacement runs
        // on the first frame after a load and once more a second later.
        public static void OnSceneLoaded()
        {
            // Runs only with replacement enabled and while the plugin object exists to host the
            // coroutine.
            if (!Plugin.Config.FontReplaceEnabled || Plugin.Instance == null) return;
            Plugin.Instance.StartCoroutine(SceneLoadPass());
        }

        private static System.Collections.IEnumerator SceneLoadPass()
        {
            // Waits one frame so the new scene's objects exist before resolving targets.
            yield return null; // first frame
            ScenePass();
            // Real-time wait, so a paused game still gets the second pass.
            yield return new UnityEngine.WaitForSecondsRealtime(1f);
            ScenePass();
        }

        /// <summary>
        /// Runs only targeted replacement; the fallback chain is global and not tied to a scene.
        /// </summary>
        private static void ScenePass()
        {
            var sw = Stopwatch.StartNew();
            ApplyTargeted();
            if (sw.ElapsedMilliseconds >= 20)
                Plugin.Logger.LogInfo($"[ReloadTiming] FontHandler.ScenePass: {sw.ElapsedMilliseconds} ms ({_targetedLaps})");
        }
    }
}
