/*
 * Runs the texture subtab of the re-skin tool. It keeps a list of the scene's textures from
 * T2DLoader, plus one selected entry and one selected sprite name, and shows them in two columns.
 * The library column holds the texture list, the sprite list and two filters. The preview column
 * holds the atlas and the cropped sprite, a backdrop, the dump buttons and the shared action rows.
 * A pick from elsewhere is stored by SelectEntry and resolved on the next RefreshLibrary. Each
 * Build method must run before its Refresh method does anything, and most handlers call
 * RefreshLibrary and/or RefreshPreview afterwards so both columns show the same selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using Object = UnityEngine.Object;

namespace Stitchwork.GUI
{
    using static GUIHelper;

    // The Texture subtab: pick a T2D texture, see its atlas and sprites, dump both to the dump
    // folder, and write edit copies under Sprites/T2D/ (or the atlas under Spritesheets/T2D/).
    internal static class T2DTextureController
    {
        /// <summary>
        /// The selection is this entry plus _hasSelection; code checks both before it reads
        /// _selected. Refresh swaps in the fresh entry object that has the same raw name, or clears
        /// the flag.
        /// </summary>
        private static T2DSceneEntry _selected;
        private static bool _hasSelection;

        /// <summary>
        /// Replaced as a whole by Refresh. _needsRefresh starts true, so the first ApplyPending
        /// fills the list before anything is looked up in it.
        /// </summary>
        private static List<T2DSceneEntry> _entries = new List<T2DSceneEntry>();
        /// <summary>
        /// Raised by SelectEntry, RequestRefresh and the Refresh button. Honoured lazily:
        /// ApplyPending runs Refresh only when this is set.
        /// </summary>
        private static bool _needsRefresh = true;

        // Name of the picked sprite of the selected texture. "" means none is picked.
        private static string _selectedSprite = "";

        // Time a Ready-all run may spend per frame before yielding.
        private const double ReadyBudgetMs = 8;

        // The controller's last message, shown under its buttons. null when there is nothing
        // to say.
        private static string _dumpStatus;

        // True when the last action wrote a file; colours the message.
        private static bool _dumpWrote;

        // Filter for the Textures list.
        private static string _searchFilter = "";

        // Filter for the picked texture's sprite list.
        private static string _spriteFilter = "";

        // Set by SelectEntry, honoured on the next refresh.
        private static string _pendingSelectTex = null;
        /// <summary>
        /// Stored as "" when SelectEntry gets null. Both pending fields go back to null once
        /// ApplyPending has handled them, matched or not.
        /// </summary>
        private static string _pendingSelectSprite = null;

        // The two lists' row heights.
        private const float TexRowH = 32;

        /// <summary>
        /// Height of the "Standalone" caption row (kind 1 in the texture list).
        /// </summary>
        private const float CaptionRowH = 26;

        /// <summary>
        /// Every row in the sprite list has this one height, so the sprite list's heights never
        /// vary.
        /// </summary>
        private const float SpriteRowH = 30;

        /// <summary>
        /// The texture list is pinned to this height (minimum and preferred, no flexible height),
        /// so a long list scrolls inside it instead of pushing the sprite list down.
        /// </summary>
        private const float TexListH = 190;

        // The smallest either preview is allowed to go (see LetShrink).
        private const float MinPictureH = 220;

        // The preview tab's two visible states, swapped with SetActive.
        private static GameObject _tpEmpty;

        /// <summary>
        /// Shown only when there is a selection whose native texture is not null; _tpEmpty is shown
        /// in every other case.
        /// </summary>
        private static GameObject _tpBody;

        /// <summary>
        /// Name half of the readout pill, trimmed by _tpFit so the size text beside it stays whole.
        /// </summary>
        private static Text _tpName;

        /// <summary>
        /// Size and sprite-count text, for example "512×256 · 12 sprites".
        /// </summary>
        private static Text _tpSize;

        /// <summary>
        /// Fits _tpName into whatever width the readout has left after _tpSize.
        /// </summary>
        private static KitFit _tpFit;

        // The whole atlas, and the picked sprite alone, cropped by UV.
        private static KitViewport _tpAtlas, _tpSprite;

        /// <summary>
        /// The backdrop control; its change callback writes colour and opacity back into the
        /// config.
        /// </summary>
        private static KitBackdrop _tpBackdrop;

        // Key of the sample the preview set up last, so an unchanged sample is not set up again.
        private static string _tpShown;

        /// <summary>
        /// Kept as a field because its interactable state follows whether a sprite is picked, while
        /// the other two dump buttons are always clickable.
        /// </summary>
        private static KitButton _tpDumpSprite;

        // Controller status line; hidden when empty.
        private static Text _tpDumpStatus;

        /// <summary>
        /// The preview's own ActionRows instance, separate from the library's _tlActions. Both call
        /// the same static handlers and are refreshed by their own column's refresh.
        /// </summary>
        private static ActionRows _tpActions;

        // The cleaned name of a pick that was not found in the entry list, shown until the next
        // successful selection.
        internal static string PendingMiss { get; private set; }

        /// <summary>
        /// Only records the target. The lookup happens in ApplyPending on the next RefreshLibrary,
        /// after a forced Refresh, so a texture that appeared since the last scan can still be
        /// matched.
        /// </summary>
        public static void SelectEntry(string rawTexName, string spriteName)
        {
            _pendingSelectTex = rawTexName;
            _pendingSelectSprite = spriteName ?? "";
            // Forces the next ApplyPending to rescan the scene before matching.
            _needsRefresh = true;
        }

        /// <summary>
        /// Returns true only when a pending pick matched an entry, and false both with nothing
        /// pending and on a miss. RefreshLibrary uses true to clear its input fields and to scroll
        /// the new pick into view.
        /// </summary>
        internal static bool ApplyPending()
        {
            // The rescan runs before the early return, so a plain RefreshLibrary also picks up a
            // requested refresh.
            if (_needsRefresh) Refresh();

            if (_pendingSelectTex == null) return false;

            // Exact ordinal match on the raw name; if two entries share it, the first in list
            // order wins.
            T2DSceneEntry match = _entries.Find(e => string.Equals(e.RawName, _pendingSelectTex, StringComparison.Ordinal));
            if (match != null)
            {
                _selected = match;
                _hasSelection = true;
                // The sprite name is taken as given and not checked against SpriteNames; if no
                // live sprite has that name, the preview later shows its "no live sprite" message.
                _selectedSprite = _pendingSelectSprite;
                // The filters start from the new pick rather than dragging along whatever the
                // last one was typed for.
                _spriteFilter = "";
                _searchFilter = "";
                // A miss that was finally found clears itself.
                PendingMiss = null;
                _dumpStatus = null;
            }
            else
            {
                // The renderer may despawn before the browser reads it (transient particles):
                // say so, and drop the pending target.
                Plugin.Logger.LogWarning(
                    $"[T2DView] Pick target '{_pendingSelectTex}' is not in the current entry list " +
                    $"— the renderer likely despawned before the browser refreshed (transient " +
                    $"particle). Selection dropped. Tip: pause with DebugMod while the effect is " +
                    $"alive, then pick.");
                // Falls back to the raw name when the cleaner returns null, so the miss label
                // always has some text.
                PendingMiss = T2DUtil.CleanTextureName(_pendingSelectTex) ?? _pendingSelectTex;
            }
            // Cleared in both branches, so a miss is logged and reported once, not again on every
            // refresh.
            _pendingSelectTex = null;
            _pendingSelectSprite = null;
            return match != null;
        }

        // Where a sprite is loaded from and dumped to, plus the label the messages use. A T2D
        // sprite lives under its atlas's clean name; a standalone Sprite lives at
        // `_standalone/<sanitized raw name>`.
        private static void ResolveSpritePaths(T2DSceneEntry entry, string spriteName,
            out string loadDir, out string loadPath, out string dumpPath, out string label)
        {
            // For a T2D entry the files sit in a folder named after the atlas. For example, clean
            // name "hero" and sprite "idle_0" give <LoadPath>/T2D/hero/idle_0.png to load,
            // <DumpPath>/hero/idle_0.png to dump, and the label "hero/idle_0".
            if (entry.IsT2D)
            {
                loadDir = Path.Combine(SpriteLoader.LoadPath, "T2D", entry.CleanName);
                loadPath = Path.Combine(loadDir, spriteName + ".png");
                dumpPath = Path.Combine(T2DDumper.DumpPath, entry.CleanName, spriteName + ".png");
                label = $"{entry.CleanName}/{spriteName}";
                return;
            }

            // A standalone entry has one file named from its sanitized raw name. spriteName plays
            // no part here, so every sprite name of such an entry resolves to the same paths.
            string safe = T2DUtil.SanitizeForFilesystem(entry.RawName);
            loadDir = Path.Combine(SpriteLoader.LoadPath, "T2D", "_standalone");
            loadPath = Path.Combine(loadDir, safe + ".png");
            dumpPath = Path.Combine(T2DDumper.StandaloneDumpPath, safe + ".png");
            label = $"_standalone/{safe}";
        }

        // A frame dump from the legacy dump folder, or null.
        private static string FindLegacyFrameDump(T2DSceneEntry entry, string spriteName)
        {
            // A T2D sprite has one legacy location to check. A standalone one tries the flat
            // legacy folder first and then its _standalone subfolder; the first file that exists
            // is returned.
            if (entry.IsT2D)
            {
                string t2dLegacy = Path.Combine(T2DDumper.LegacyDumpPath, entry.CleanName, spriteName + ".png");
                return File.Exists(t2dLegacy) ? t2dLegacy : null;
            }

            string safe = T2DUtil.SanitizeForFilesystem(entry.RawName);
            string legacy = Path.Combine(T2DDumper.LegacyDumpPath, safe + ".png");
            if (File.Exists(legacy)) return legacy;
            string legacyStandalone = Path.Combine(T2DDumper.LegacyDumpPath, "_standalone", safe + ".png");
            return File.Exists(legacyStandalone) ? legacyStandalone : null;
        }

        // Makes sure the sprite's edit file exists, copying it from a dump (dumping first if
        // needed). With `quiet`, failures are not logged; a caller readying many at once writes
        // its own status line instead.
        private enum Ready { Own, Written, Missing }

        /// <summary>
        /// Gets to an edit file in three steps: keep an existing one, otherwise find a dump
        /// (current, then legacy), otherwise dump the live sprite. The dump is then copied to
        /// loadPath. Own means the user's file was left untouched; Written means a fresh copy was
        /// made; Missing means there was nothing to copy.
        /// </summary>
        private static Ready ReadySprite(T2DSceneEntry entry, string spriteName, out string loadPath, bool quiet = false)
        {
            ResolveSpritePaths(entry, spriteName, out string loadDir, out loadPath, out string dumpPath, out string sourceLabel);

            // An existing edit file is returned as is, so the user's changes are never replaced by
            // vanilla art here.
            if (File.Exists(loadPath)) return Ready.Own;

            // Looked up even when a dump exists, because it is needed to check the dump's size.
            Sprite live = T2DLoader.FindSceneSprite(entry.RawName, spriteName);
            // When neither the current nor a legacy dump exists, dumpSrc is set to the current
            // dump path anyway. The existence checks below then fail and lead into the dumping
            // branch.
            string dumpSrc = File.Exists(dumpPath) ? dumpPath : (FindLegacyFrameDump(entry, spriteName) ?? dumpPath);
            // The size check needs both a dump on disk and a live sprite; without a live sprite,
            // an existing dump is used unchecked.
            if (File.Exists(dumpSrc) && live != null)
            {
                (int dumpW, int dumpH) = IOUtil.ReadPngDimensions(dumpSrc);
                // Compares the PNG's stored size with the live rect, truncated to int. For
                // example, a 64×64 dump against a 64×48 rect counts as stale, and the dump is
                // deleted so a new one is made.
                if (dumpW != (int)live.rect.width || dumpH != (int)live.rect.height)
                {
                    Plugin.Logger.LogWarning(
                        $"[T2DTex] Existing dump for '{sourceLabel}' is {dumpW}x{dumpH} but the live " +
                        $"sprite rect is {(int)live.rect.width}x{(int)live.rect.height} — stale " +
                        $"(older game build?). Re-dumping.");
                    File.Delete(IOUtil.LongSafe(dumpSrc));
                    // A stale legacy dump is deleted too, and the source returns to the current
                    // dump path, where the new dump will be written.
                    dumpSrc = dumpPath;
                }
            }

            if (!File.Exists(dumpSrc))
            {
                // No dump and no live sprite means nothing can be produced, so the result is
                // Missing.
                if (live == null)
                {
                    if (!quiet) Plugin.Logger.LogError($"[T2DTex] Cannot find sprite '{spriteName}' to dump");
                    return Ready.Missing;
                }
                // Success is judged by the file check that follows, not by HandleDump's return
                // value; that value is also false when nothing new was written.
                T2DDumper.HandleDump(live);
                dumpSrc = dumpPath;
            }

            if (!File.Exists(dumpSrc))
            {
                if (!quiet) Plugin.Logger.LogError($"[T2DTex] Dump failed for '{sourceLabel}'");
                return Ready.Missing;
            }

            // The load folder may not exist yet for a texture's first edit file.
            IOUtil.EnsureDirectoryExists(loadDir);
            File.Copy(dumpSrc, loadPath, overwrite: true);
            return Ready.Written;
        }

        // Ready the sprite's edit file and open it in the editor.
        private static bool EditSprite(T2DSceneEntry entry, string spriteName)
        {
            // Only Written raises the reload flag and records a toast, because an Own file is
            // already the one being shown. Both Own and Written are registered with the watcher
            // and opened.
            Ready result = ReadySprite(entry, spriteName, out string loadPath);
            if (result == Ready.Missing) return false;
            if (result == Ready.Written)
            {
                ReloadToast.Record(ReloadToast.Kind.T2D, loadPath);
                SpriteFileWatcher.ReloadT2DSprites = true;
            }
            // Registered on every edit, so saving the file in the editor can trigger a reload.
            SpriteFileWatcher.RegisterHotFile(loadPath, true);
            IOUtil.OpenForEdit(loadPath);
            return true;
        }

        // Progress of a Ready-all run.
        internal static bool ReadyRunning { get; private set; }
        /// <summary>
        /// ReadyTotal, ReadyProcessed and ReadyCurrent describe the running batch; ReadyProcessed
        /// climbs from 0 to ReadyTotal.
        /// </summary>
        internal static int ReadyTotal { get; private set; }
        internal static int ReadyProcessed { get; private set; }
        internal static string ReadyCurrent { get; private set; }
        /// <summary>
        /// Real time, not scaled game time, so the elapsed figure in the log stays correct while
        /// the game is paused.
        /// </summary>
        internal static float ReadyStartedAt { get; private set; }

        /// <summary>
        /// Allows one run at a time. ReadyRunning is set before the coroutine starts, so a second
        /// call in the same frame is refused, and the Ready button is also disabled while the flag
        /// is up.
        /// </summary>
        private static void ReadyAll(T2DSceneEntry entry, List<string> names)
        {
            if (ReadyRunning || entry == null || names.Count == 0) return;
            ReadyTotal = names.Count;
            ReadyProcessed = 0;
            ReadyCurrent = null;
            ReadyStartedAt = Time.realtimeSinceStartup;
            ReadyRunning = true;
            // Clears the previous message so a stale line does not sit under a run in progress.
            _dumpStatus = null;

            // The work runs as a coroutine on the plugin's instance, spread over frames by
            // ReadyBudgetMs.
            Plugin.Instance.StartCoroutine(ReadyRun(entry, names));
        }

        /// <summary>
        /// The try/finally lowers ReadyRunning even if ReadySprite throws partway, so the Ready
        /// button is not left disabled for good.
        /// </summary>
        private static IEnumerator ReadyRun(T2DSceneEntry entry, List<string> names)
        {
            try
            {
                int written = 0, own = 0, missing = 0;
                string dir = null, last = null;
                var clock = new Stopwatch();
                // One frame before the first sprite, so progress shows before any work.
                yield return null;
                clock.Restart();
                foreach (string name in names)
                {
                    // The budget is checked before each sprite. For example, with an 8 ms budget,
                    // if the first three sprites take 3 ms each, 9 ms have passed before the
                    // fourth, so the run yields a frame and restarts the clock. At least one
                    // sprite runs per frame.
                    if (clock.Elapsed.TotalMilliseconds >= ReadyBudgetMs)
                    {
                        yield return null;
                        clock.Restart();
                    }
                    ReadyCurrent = name;
                    // quiet keeps per-sprite errors out of the log; the missing count goes into
                    // the one status line instead.
                    var r = ReadySprite(entry, name, out string path, quiet: true);
                    if (r == Ready.Written) { written++; last = path; }
                    else if (r == Ready.Own) own++;
                    else missing++;
                    // Taken from the first path only. All sprites of one entry resolve into the
                    // same load folder, so one folder is enough to open.
                    dir ??= Path.GetDirectoryName(path);
                    ReadyProcessed++;
                }
                // One toast for the whole batch, using the last written path, and one reload flag,
                // instead of one per file.
                if (written > 0)
                {
                    ReloadToast.Record(ReloadToast.Kind.T2D, last);
                    SpriteFileWatcher.ReloadT2DSprites = true;
                }
                _dumpWrote = written > 0;
                // The count covers new and existing files together. For example, 7 written and 3
                // kept reads "10 sprites ready … (3 were already there)".
                _dumpStatus = string.Format(Loc.T("{0} sprites ready in Sprites/{1} ({2} were already there). Folder opened."),
                    written + own, "T2D/" + entry.CleanName + "/", own);
                if (missing > 0)
                    _dumpStatus += " " + string.Format(Loc.T("{0} have no vanilla sprite in reach (not in this room, or a pack's art shows): no file for them."),
                        missing);
                Plugin.Logger.LogInfo(
                    $"[T2DTex] Ready all for '{entry.CleanName}': {written} written, {own} kept, {missing} not found, " +
                    $"{Time.realtimeSinceStartup - ReadyStartedAt:F1} s.");
                // The folder is opened only when at least one file exists in it.
                if (written + own > 0 && dir != null)
                    IOUtil.OpenDeepestExisting(dir);
            }
            finally
            {
                ReadyRunning = false;
            }
        }

        // Where a texture's atlas edit file lives.
        private static void ResolveTexturePaths(T2DSceneEntry entry, out string loadDir, out string loadPath)
        {
            // T2D atlases use their clean name and standalone textures their sanitized raw name.
            // For example, "hero" gives <AtlasLoadPath>/T2D/hero.png.
            string safe = entry.IsT2D
                ? entry.CleanName
                : T2DUtil.SanitizeForFilesystem(entry.RawName);
            loadDir = Path.Combine(SpriteLoader.AtlasLoadPath, "T2D");
            loadPath = Path.Combine(loadDir, safe + ".png");
        }

        /// <summary>
        /// Reuses an existing atlas edit file as is. Otherwise it finds a sheet dump (legacy
        /// included), dumps the atlas if none is found, copies the dump into place, and then
        /// registers and opens the file.
        /// </summary>
        private static bool EditTexture(T2DSceneEntry entry)
        {
            ResolveTexturePaths(entry, out string loadDir, out string loadPath);

            if (!File.Exists(loadPath))
            {
                // The search takes the texture's size, so only a dump of that size is accepted.
                string dumpPath = T2DDumper.FindSheetDumpWithLegacy(entry.CleanName, entry.Width, entry.Height);
                if (dumpPath == null)
                {
                    if (entry.NativeTexture is Texture2D native2D)
                    {
                        // A Texture2D is dumped directly; any other native texture goes through
                        // the RenderTexture readback.
                        T2DDumper.DumpAtlasTexture(native2D);
                    }
                    else
                    {
                        BlitAndDumpAtlas(entry);
                    }
                    // The second search skips legacy folders, because a dump just made is written
                    // to the current location.
                    dumpPath = T2DDumper.FindSheetDump(entry.CleanName, entry.Width, entry.Height);
                }

                if (dumpPath == null)
                {
                    Plugin.Logger.LogError(
                        $"[T2DTex] Atlas dump failed for '{entry.CleanName}' — cannot create the edit file.");
                    return false;
                }

                IOUtil.EnsureDirectoryExists(loadDir);
                // Overwriting is harmless here: this branch runs only when loadPath did not exist.
                File.Copy(dumpPath, loadPath, overwrite: true);
                ReloadToast.Record(ReloadToast.Kind.T2D, loadPath);
                // The atlas's sprites share its file: reload them all when it is rewritten.
                SpriteFileWatcher.ReloadT2DSprites = true;
            }

            // Registering and opening happen both for a new copy and for an existing file.
            SpriteFileWatcher.RegisterHotFile(loadPath, true);
            IOUtil.OpenForEdit(loadPath);
            return true;
        }

        // Dumps the atlas; a Texture2D directly, otherwise by reading back the RenderTexture.
        private static void DumpAtlasOnly(T2DSceneEntry entry)
        {
            // wrote is false both when the dump already exists and when there was nothing to dump
            // (for example, a native texture that is neither Texture2D nor RenderTexture). The
            // status line reports both as "already dumped".
            bool wrote;
            if (entry.NativeTexture is Texture2D native2D)
            {
                wrote = T2DDumper.DumpAtlasTexture(native2D);
            }
            else
            {
                wrote = BlitAndDumpAtlas(entry);
            }

            Plugin.Logger.LogInfo(wrote
                ? $"[T2DTex] Dumped atlas '{entry.CleanName}'"
                : $"[T2DTex] Atlas '{entry.CleanName}': already dumped (or nothing to dump) — no file written");
            _dumpWrote = wrote;
            _dumpStatus = wrote ? string.Format(Loc.T("Dumped atlas {0}."), entry.DisplayName) : string.Format(Loc.T("Atlas {0} is already dumped. No file written."), entry.DisplayName);
        }

        private static void DumpSingleSprite(T2DSceneEntry entry, string spriteName)
        {
            // Reset first, so an early return below leaves the message in the plain colour.
            _dumpWrote = false;

            // Without a live sprite there is nothing to read pixels from.
            Sprite live = T2DLoader.FindSceneSprite(entry.RawName, spriteName);
            if (live == null)
            {
                Plugin.Logger.LogWarning($"[T2DTex] No live Sprite for '{entry.CleanName}/{spriteName}' — nothing to dump.");
                _dumpStatus = string.Format(Loc.T("No live sprite for {0}: nothing to dump."), spriteName);
                return;
            }

            // A sprite showing a replacement would dump the replacement, not the game's art.
            if (T2DLoader.IsOurSprite(live))
            {
                Plugin.Logger.LogWarning(
                    $"[T2DTex] '{entry.CleanName}/{spriteName}' shows a replacement and its vanilla sprite " +
                    $"is not found — nothing to dump.");
                _dumpStatus = string.Format(Loc.T("{0} shows a replacement and its vanilla sprite is not found: nothing to dump."),
                    spriteName);
                return;
            }

            // True only when a new file was written; false is reported as already dumped.
            _dumpWrote = T2DDumper.HandleDump(live);
            Plugin.Logger.LogInfo(_dumpWrote
                ? $"[T2DTex] Dumped sprite '{entry.CleanName}/{spriteName}'"
                : $"[T2DTex] Sprite '{entry.CleanName}/{spriteName}': already dumped — no file written");
            _dumpStatus = _dumpWrote
                ? string.Format(Loc.T("Dumped sprite {0}."), spriteName)
                : string.Format(Loc.T("Sprite {0} is already dumped. No file written."), spriteName);
        }

        /// <summary>
        /// skipped mixes three causes: no live sprite, a replacement showing, or an existing dump.
        /// For example, 10 names with 2 not live, 1 replaced and 3 already dumped give 4 written
        /// and 6 skipped.
        /// </summary>
        private static void DumpAllSprites(T2DSceneEntry entry)
        {
            int written = 0, skipped = 0;
            foreach (string name in entry.SpriteNames)
            {
                Sprite live = T2DLoader.FindSceneSprite(entry.RawName, name);
                // Replacement sprites are counted as skipped, so a re-skin is never dumped as if
                // it were vanilla art.
                if (live == null || T2DLoader.IsOurSprite(live)) skipped++;
                else if (T2DDumper.HandleDump(live)) written++;
                else skipped++;
            }
            Plugin.Logger.LogInfo($"[T2DTex] Dumped {written} sprite(s) from '{entry.CleanName}', {skipped} skipped (already dumped or no vanilla sprite)");
            _dumpWrote = written > 0;
            _dumpStatus = written > 0 ? string.Format(Loc.T("Dumped {0} sprites from {1}."), written, entry.DisplayName) : string.Format(Loc.T("{0}: no new sprite to dump. Each one is dumped already, or has no vanilla sprite here."), entry.DisplayName);
        }

        /// <summary>
        /// Only for RenderTexture entries. Returns false without writing when the target file
        /// already exists, so an earlier dump is not overwritten.
        /// </summary>
        private static bool BlitAndDumpAtlas(T2DSceneEntry entry)
        {
            var rt = entry.NativeTexture as RenderTexture;
            if (rt == null) return false;

            string target = T2DDumper.SheetDumpWriteTarget(entry.CleanName, rt.width, rt.height);
            if (File.Exists(target)) return false;

            RenderTexture previous = RenderTexture.active;
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, mipChain: false);
            // ReadPixels reads from whatever RenderTexture is active, so the entry's texture is
            // made active for the read and the previous one is restored right after.
            RenderTexture.active = rt;
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            // Apply uploads the read pixels before encoding, and mipChain false keeps the copy a
            // single level the size of the atlas.
            tex.Apply();
            RenderTexture.active = previous;

            IOUtil.EnsureDirectoryExists(T2DDumper.SheetDumpPath);
            File.WriteAllBytes(IOUtil.LongSafe(target), tex.EncodeToPNG());
            // The temporary copy is destroyed once its PNG bytes are written.
            Object.Destroy(tex);
            return true;
        }

        /// <summary>
        /// The flag is cleared first, then the list is rebuilt. The selection is matched again by
        /// raw name, because the fresh list holds new entry objects.
        /// </summary>
        private static void Refresh()
        {
            _needsRefresh = false;
            _entries = T2DLoader.GetSceneTextureEntries();
            Plugin.Logger.LogDebug($"[T2DView] Refresh: {_entries.Count} entries");

            // Keep the selection when the same texture is still present, so toggling the tab off
            // and on does not reset it every time; if it is no longer here, forget it.
            if (_hasSelection)
            {
                T2DSceneEntry match = _entries.Find(e =>
                    string.Equals(e.RawName, _selected.RawName, StringComparison.Ordinal));
                // The picked sprite name stays when the texture is still present and is cleared
                // only when the texture is gone.
                if (match != null) _selected = match;
                else { _hasSelection = false; _selectedSprite = ""; }
            }
        }

        // Mark the texture list for a rebuild on the next refresh.
        public static void RequestRefresh()
        {
            _needsRefresh = true;
        }

        // ---------------------------------------------------------------
        // the library browser
        // ---------------------------------------------------------------

        // The texture list's rows; null is the "Standalone" caption row.
        private static readonly List<T2DSceneEntry> _tlRows = new List<T2DSceneEntry>();

        private static readonly List<string> _tlSpriteRows = new List<string>();

        private static GameObject _tlPickBig, _tlNoTexture, _tlFilterRow, _tlSearchClear, _tlFilterClear;

        private static RectTransform _tlPicked;

        private static Text _tlPickedName, _tlPickedSize, _tlMiss, _tlEmpty, _tlSpriteCount;

        private static KitFit _tlPickedFit;

        private static InputField _tlSearch, _tlFilter;

        private static KitList _tlTextures, _tlSprites;

        private static ActionRows _tlActions;

        // Signatures of the rows last handed to SetItems; an unchanged list is only rebound.
        private static string _tlTexSig, _tlSpriteSig;

        // The Edit row and the Ready-all row, used by both the library and the preview.
        private sealed class ActionRows
        {
            /// <summary>
            /// The row containers are toggled as wholes, so a hidden row takes no space in the
            /// layout.
            /// </summary>
            private GameObject _editRow, _readyRow;
            private KitButton _edit, _ready;

            /// <summary>
            /// Builds an Edit row (Edit plus Open folder) and a Ready row. Every button calls a
            /// static handler, so both instances act on the same current selection.
            /// </summary>
            public static ActionRows Create(Transform col)
            {
                var rows = new ActionRows();

                Transform edit = KitParts.Row(col, "Edit", 8);
                rows._editRow = edit.gameObject;
                rows._edit = KitButton.Create(edit, "Edit", "", () => EditSelected(), KitVariant.Edit, KitSize.Small, "pencil");
                RosaryToll.Attach(rows._edit, EditSelected);
                KitParts.Share(rows._edit);
                KitButton.Create(edit, "Folder", "", OpenSelectedFolder, KitVariant.Default, KitSize.IconSmall, "folder", Loc.T("Open folder"));

                Transform ready = KitParts.Row(col, "Ready", 8);
                rows._readyRow = ready.gameObject;
                rows._ready = KitButton.Create(ready, "Ready", "", () => ReadyListed(), KitVariant.Default, KitSize.Small);
                KitParts.Share(rows._ready);

                return rows;
            }

            public void Refresh()
            {
                // The Edit row shows for any selection. The Ready row shows only for a T2D entry
                // with two or more sprite names.
                bool any = _hasSelection && _selected != null;
                // The bulk row is only for a T2D entry with more than one sprite name.
                bool multi = any && _selected.IsT2D && _selected.SpriteNames.Count > 1;
                _editRow.SetActive(any);
                _readyRow.SetActive(multi);

                if (any) RefreshEdit();
                if (!multi) return;

                // One count for both the label and the filter the button acts under.
                int count = ListedSprites().Count();
                _ready.Interactable = count > 0 && !ReadyRunning;
                _ready.SetLabel(string.Format(count == 1 ? Loc.T("Ready {0} sprite for edit") : Loc.T("Ready {0} sprites for edit"), count));
                KitTip.Set(_ready.gameObject, Loc.T("Writes the vanilla sprite of each listed sprite to Sprites/T2D/, and keeps each file that is there. Then opens the folder. The filter decides which sprites are listed."));
            }

            /// <summary>
            /// Edit is enabled when a sprite is picked, or when the texture has no sprites at all.
            /// A texture with sprites but none picked leaves it disabled. The label, variant and
            /// tip depend on whether the edit file already exists on disk.
            /// </summary>
            private void RefreshEdit()
            {
                bool inSprite = !string.IsNullOrEmpty(_selectedSprite);
                bool atlasLevel = _selected.SpriteNames.Count == 0;
                // The edit file for the picked sprite, or for the atlas when it has no sprites.
                string atlasTexPath = null;
                // Only the load path is kept; the other outputs are discarded.
                if (inSprite) ResolveSpritePaths(_selected, _selectedSprite, out _, out atlasTexPath, out _, out _);
                else if (atlasLevel) ResolveTexturePaths(_selected, out _, out atlasTexPath);
                bool exists = atlasTexPath != null && File.Exists(atlasTexPath);
                _edit.Interactable = inSprite || atlasLevel;
                _edit.SetLabel(exists ? Loc.T("Edit (opens your file)") : Loc.T("Edit (new from vanilla)"));
                var editVariant = exists ? KitVariant.Edit : KitVariant.EditCreate;
                // The variant is set only when it differs, to avoid restyling the button on every
                // refresh.
                if (_edit.Variant != editVariant) _edit.SetVariant(editVariant, true);
                KitTip.Set(_edit.gameObject, exists
                    ? string.Format(Loc.T("Opens your file in {0}"), EditorName())
                    : inSprite
                        ? string.Format(Loc.T("Writes the vanilla sprite to Sprites/T2D/, then opens it in {0}"), EditorName())
                        : string.Format(Loc.T("Writes the vanilla texture to Spritesheets/T2D/, then opens it in {0}"), EditorName()));
            }
        }

        /// <summary>
        /// Clearing both signatures makes the first RefreshLibrary call SetItems on the fresh lists
        /// instead of Rebind. RefreshLibrary does nothing until _tlTextures exists, so this must
        /// run first.
        /// </summary>
        internal static void BuildLibrary(Transform col)
        {
            _tlSpriteSig = _tlTexSig = null;

            _tlPickBig = KitButton.Create(col, "Pick", Loc.T("Pick texture in world"), () => WorldPickMode.Enter(WorldPickMode.Preset.T2D), KitVariant.World, KitSize.Normal, "target").gameObject;
            WorldPickMode.KeyTip(_tlPickBig);

            // Picked: one line across, the texture's name and size, and a button for a new pick.
            GameObject pick = FabricUI.CreateHorizontalGroup(col, "Picked", 8,
                new RectOffset(FabricUI.SI(10), FabricUI.SI(6), 0, 0));
            FabricUI.AddLayout(pick, flexibleWidth: -1, minHeight: FabricUI.S(40), preferredHeight: FabricUI.S(40));
            var fill = pick.AddComponent<Image>();
            fill.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6), FabricUI.SI(16));
            fill.type = Image.Type.Sliced;
            fill.color = new Color(ColWorldFill.r, ColWorldFill.g, ColWorldFill.b, 0.12f);
            FabricUI.AddBorder(pick, new Color(ColWorldFill.r, ColWorldFill.g, ColWorldFill.b, 0.55f), 6, 1);
            _tlPicked = (RectTransform)pick.transform;
            FabricUI.AddLayout(KitParts.Icon(pick.transform, "target", ColWorldText, 16).gameObject, FabricUI.S(16), FabricUI.S(16));
            _tlPickedName = KitParts.Label(pick.transform, "", 16, ColText, false);
            _tlPickedName.fontStyle = FontStyle.Bold;
            // KitFit, not horizontal overflow: the name gives way to the size and the button.
            FabricUI.AddLayout(_tlPickedName.gameObject, flexibleWidth: 1);
            _tlPickedSize = KitParts.Label(pick.transform, "", 14, ColFaint, false);
            KitButton.Create(pick.transform, "Pick", Loc.T("Pick"), () => WorldPickMode.Enter(WorldPickMode.Preset.T2D), KitVariant.WorldSmall, KitSize.Small, "target", Loc.T("Pick another texture in the world"));
            // Registers the name label with the fit helper so long names are trimmed to the room
            // left in the pill.
            _tlPickedFit = KitFit.On(pick).Add(_tlPickedName, 0f, true);

            // Search filter: one row, no label of its own.
            Transform search = KitParts.Row(col, "Search", 8);
            _tlSearch = KitParts.Field(search, "TextureSearch", Loc.T("Search textures"), _searchFilter ?? "");
            // Every keystroke stores the query and rebuilds the visible rows.
            _tlSearch.onValueChanged.AddListener(q => { _searchFilter = q; RefreshLibrary(); });
            _tlSearchClear = ClearButton(_tlSearch);
            KitRefreshKey.Mark(KitButton.Create(search, "Refresh", "", () =>
            {
                // Forces a rescan of the scene, so newly loaded textures appear.
                _needsRefresh = true;
                RefreshLibrary();
            }, KitVariant.Default, KitSize.IconSmall, "refresh", Loc.T("Refresh")));

            // The last pick's miss, if one is standing (see PendingMiss).
            _tlMiss = KitParts.Label(col, "", 14, ColFaint, true);

            // The two lists: textures, sprites of the picked one.
            _tlTextures = KitList.Create(col, "Textures", MakeTextureRow, BindTextureRow);
            // Caption rows label as "Standalone", and an index past the end gets an empty label.
            _tlTextures.PositionLabel = i => i >= _tlRows.Count ? "" : _tlRows[i] == null ? Loc.T("Standalone") : KitList.Prefix(_tlRows[i].DisplayName);
            // A flexible width of -1 leaves width flexibility unset.
            FabricUI.AddLayout(_tlTextures.gameObject, flexibleWidth: -1, minHeight: FabricUI.S(TexListH), preferredHeight: FabricUI.S(TexListH), flexibleHeight: 0);

            _tlEmpty = KitParts.Label(col, "", 14, ColFaint, true);
            FabricUI.CreateSeparator(col);

            _tlNoTexture = KitParts.Label(col, Loc.T("Choose a texture to see its sprites."), 14, ColFaint, true).gameObject;

            // Edit and Ready act on what the sprite list shows, so they sit beside it.
            _tlActions = ActionRows.Create(col);

            // Filter for the sprite list of the selected texture.
            Transform filter = KitParts.Row(col, "Filter", 8);
            _tlFilterRow = filter.gameObject;
            _tlSpriteCount = KitParts.Label(filter, "", 14, ColMuted, false);
            _tlFilter = KitParts.Field(filter, "SpriteFilter", Loc.T("Filter sprites"), _spriteFilter ?? "");
            _tlFilter.onValueChanged.AddListener(q => { _spriteFilter = q; RefreshLibrary(); });
            _tlFilterClear = ClearButton(_tlFilter);

            _tlSprites = KitList.Create(col, "Sprites", MakeSpriteRow, BindSpriteRow);
            _tlSprites.PositionLabel = i => i < _tlSpriteRows.Count ? KitList.Prefix(_tlSpriteRows[i]) : "";

            RefreshLibrary();
        }

        /// <summary>
        /// Setting field.text raises onValueChanged, so the field's own listener clears the filter
        /// and refreshes; the button needs no further handler.
        /// </summary>
        private static GameObject ClearButton(InputField field)
        {
            var b = KitButton.Create(field.transform, "Clear", "", () => field.text = "",
                KitVariant.Ghost, KitSize.IconSmall, "x", Loc.T("Clear")).gameObject;
            FabricUI.AddLayout(b, ignoreLayout: true);
            var rect = (RectTransform)b.transform;
            // Ignored-layout children position by hand: anchor the button to the field's right
            // edge, vertically centred.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(1f, 0.5f);
            // Zero offset from the right-centre anchor puts the button flush against the field's
            // right edge.
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(FabricUI.S(28), FabricUI.S(28));
            return b;
        }

        // Fit the text to the width when there is one, set it plainly otherwise.
        private static void FitOrSet(Text t, string s, float w)
        {
            // A width of 1 or less (for example, the result of subtracting from a row with no
            // width yet) is taken as no width, and the text is set untrimmed.
            if (w > 1f) KitText.Fit(t, s, w);
            else t.text = s;
        }

        // The user's configured image editor, or a description of the system default.
        private static string EditorName()
        {
            // A null config or a blank setting gives the default description; otherwise the file
            // name without extension is shown, for example "editor.exe" gives "editor".
            string path = Plugin.Config != null ? (Plugin.Config.ExternalImageEditor ?? "").Trim() : "";
            return path.Length > 0 ? Path.GetFileNameWithoutExtension(path) : Loc.T("the system default app for .png");
        }

        /// <summary>
        /// Order matters: the pending pick is applied first, so every widget below sees the new
        /// selection. The fields are then cleared without notify, so their listeners do not call
        /// back into this method.
        /// </summary>
        internal static void RefreshLibrary()
        {
            if (_tlTextures == null) return;

            var pend = ApplyPending();
            if (pend) { _tlSearch.SetTextWithoutNotify(""); _tlFilter.SetTextWithoutNotify(""); }

            bool sel = _hasSelection && _selected != null;
            // A texture with a single sprite picks that sprite.
            if (sel && string.IsNullOrEmpty(_selectedSprite) && _selected.SpriteNames.Count == 1)
                _selectedSprite = _selected.SpriteNames[0];
            _tlPickBig.SetActive(!sel);
            _tlPicked.gameObject.SetActive(sel);
            if (sel)
            {
                string dims = $"{_selected.Width}×{_selected.Height}";
                // The fit is invalidated only when the size text changes, since that changes the
                // room left for the name.
                if (_tlPickedSize.text != dims) { _tlPickedSize.text = dims; _tlPickedFit.Invalidate(); }
                _tlPickedFit.Set(_tlPickedName, _selected.DisplayName);
            }
            _tlSearchClear.SetActive(!string.IsNullOrEmpty(_searchFilter));
            _tlMiss.gameObject.SetActive(PendingMiss != null);
            if (PendingMiss != null)
                _tlMiss.text = string.Format(Loc.T("{0} is not in this scene's list. Pause the game while the effect is alive, then pick."), PendingMiss);

            _tlRows.Clear();
            // The caption goes in once, before the first standalone entry that passes the filter.
            // For example, entries [A, B (T2D), C, D (standalone)] give rows [A, B, null, C, D].
            bool midGap = false;
            foreach (var e in _entries)
            {
                if (!string.IsNullOrEmpty(_searchFilter)
                    && e.DisplayName.IndexOf(_searchFilter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // A caption row (null) goes before the first standalone entry.
                if (!e.IsT2D && !midGap)
                {
                    midGap = true;
                    _tlRows.Add(null);
                }
                _tlRows.Add(e);
            }

            // Caption rows are not counted, so a list holding only a caption still counts as
            // empty.
            int count = _tlRows.Count(r => r != null);
            _tlTextures.gameObject.SetActive(count > 0);
            _tlEmpty.gameObject.SetActive(count == 0);
            _tlEmpty.text = string.IsNullOrEmpty(_searchFilter)
                ? Loc.T("No T2D textures tracked yet. Load a save to populate.")
                : Loc.T("No matches.");

            // For example "A|B|-|C|D". An unchanged signature only rebinds the existing rows, so
            // selection marks and chips update without rebuilding the list.
            string sig = string.Join("|", _tlRows.Select(r => r == null ? "-" : r.RawName));
            if (sig != _tlTexSig)
            {
                _tlTexSig = sig;
                var kinds = new List<int>(_tlRows.Count);
                var heights = new List<float>(_tlRows.Count);
                foreach (var r in _tlRows)
                {
                    kinds.Add(r == null ? 1 : 0); // 1 is the caption
                    heights.Add(FabricUI.S(r == null ? CaptionRowH : TexRowH));
                }
                _tlTextures.SetItems(kinds, heights);
            }
            else _tlTextures.Rebind();

            // Scroll a fresh pick into view.
            if (pend && sel) { int at = _tlRows.IndexOf(_selected); if (at >= 0) _tlTextures.ScrollTo(at); }

            _tlNoTexture.SetActive(!sel);
            _tlActions.Refresh();
            _tlFilterRow.SetActive(sel);
            _tlSprites.gameObject.SetActive(sel);
            // With no selection the sprite widgets are hidden, and the method stops before
            // touching _selected.
            if (!sel) return;

            _tlFilterClear.SetActive(!string.IsNullOrEmpty(_spriteFilter));
            // The count is the full number of sprites, not the filtered number.
            _tlSpriteCount.text = string.Format(Loc.T("Sprites ({0})"), _selected.SpriteNames.Count);
            _tlSpriteRows.Clear();
            // Listed sorted by name. ReadyListed applies the same sort, so a Ready run goes in
            // list order.
            _tlSpriteRows.AddRange(ListedSprites().OrderBy(s => s));
            // The raw name is part of the signature, so switching between two textures with
            // identical sprite names still rebuilds the list.
            string ssig = _selected.RawName + "|" + string.Join("|", _tlSpriteRows);
            if (ssig != _tlSpriteSig)
            {
                _tlSpriteSig = ssig;
                var kinds = new List<int>(_tlSpriteRows.Count);
                var heights = new List<float>(_tlSpriteRows.Count);
                for (int i = 0; i < _tlSpriteRows.Count; i++)
                {
                    kinds.Add(0);
                    heights.Add(FabricUI.S(SpriteRowH));
                }
                _tlSprites.SetItems(kinds, heights);
            }
            else _tlSprites.Rebind();
            // Only a fresh pick scrolls; a picked name hidden by the filter is not in the list, so
            // it is skipped.
            if (pend && !string.IsNullOrEmpty(_selectedSprite)) { int at = _tlSpriteRows.IndexOf(_selectedSprite); if (at >= 0) _tlSprites.ScrollTo(at); }
        }

        // The picked texture's sprite names under the current filter, shared by the sprite list
        // and the Ready action so both talk about the same names.
        private static IEnumerable<string> ListedSprites()
        {
            // Case-insensitive substring match; for example, the filter "IDLE" keeps
            // "hero_idle_0". Callers must make sure _selected is set.
            return string.IsNullOrEmpty(_spriteFilter)
                ? _selected.SpriteNames
                : _selected.SpriteNames.Where(s => s.IndexOf(_spriteFilter, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // ---------------------------------------------------------------
        // the action rows' handlers
        // ---------------------------------------------------------------

        // Edits the picked sprite, or the atlas when the texture has no sprites.
        private static bool EditSelected()
        {
            // With a sprite picked, that sprite is edited. With none picked, the atlas is edited
            // only when the texture has no sprite names; otherwise the && short-circuits and the
            // result is false without calling EditTexture.
            if (!_hasSelection || _selected == null) return false;
            bool ok = !string.IsNullOrEmpty(_selectedSprite)
                ? EditSprite(_selected, _selectedSprite)
                : _selected.SpriteNames.Count == 0 && EditTexture(_selected);
            // Both columns refresh, because the edit file may now exist and the Edit labels and
            // tips must change.
            RefreshLibrary();
            RefreshPreview();
            return ok;
        }

        private static void ReadyListed()
        {
            if (!_hasSelection || _selected == null) return;
            // Passes a materialised copy, so later filter typing does not change the list a
            // running batch walks through.
            ReadyAll(_selected, ListedSprites().OrderBy(s => s).ToList());
        }

        private static void OpenSelectedFolder()
        {
            if (!_hasSelection || _selected == null) return;
            // Uses the picked sprite's load folder, or the atlas load folder when no sprite is
            // picked.
            string dir;
            if (!string.IsNullOrEmpty(_selectedSprite))
                ResolveSpritePaths(_selected, _selectedSprite, out dir, out _, out _, out _);
            else
                ResolveTexturePaths(_selected, out dir, out _);
            IOUtil.OpenDeepestExisting(dir);
        }

        // ---------------------------------------------------------------
        // the two lists' rows
        // ---------------------------------------------------------------
        private static RectTransform MakeTextureRow(int kind, Transform parent)
        {
            // Kind 1 builds the caption; kind 0 builds a texture row. BindTextureRow finds the
            // children by their names Name, Size, S, N and Blank, so those names must stay as they
            // are.
            if (kind == 1)
            {
                // The "Standalone" caption marking where the T2D run ends.
                GameObject cap = FabricUI.CreateHorizontalGroup(parent, "Caption", 0,
                    new RectOffset(FabricUI.SI(8), FabricUI.SI(8),
                        FabricUI.SI(6), 0));
                KitParts.Label(cap.transform, Loc.T("Standalone"), 13, ColFaint, false);
                return (RectTransform)cap.transform;
            }
            GameObject go = FabricUI.CreateHorizontalGroup(parent, "Texture", 8,
                new RectOffset(FabricUI.SI(8), FabricUI.SI(8),
                    FabricUI.SI(6), FabricUI.SI(6)));
            KitParts.SelectableRow(go);
            Text name = KitParts.Label(go.transform, "", 16, ColText, false);
            name.gameObject.name = "Name";
            name.raycastTarget = true;
            KitParts.Clip(name);
            // The name gives way to the size beside it.
            FabricUI.AddLayout(name.gameObject, minWidth: 0, preferredWidth: -1, flexibleWidth: 1);
            Text size = KitParts.Label(go.transform, "", 14, ColFaint, false);
            size.gameObject.name = "Size";
            // Created once per row and shown or hidden during binding; its text is fixed.
            KitChip s = KitChip.Create(go.transform, "S", KitChipTone.Ok);
            s.name = "S";
            KitTip.Set(s.gameObject, Loc.T("Spritesheet override"));
            // The count chip's text is replaced during binding with the loaded-individual count.
            KitChip magCap = KitChip.Create(go.transform, "0", KitChipTone.Pack);
            magCap.name = "N";
            KitTip.Set(magCap.gameObject, Loc.T("Loaded individual sprites"));
            // Takes the chip's place when neither chip shows, so rows stay aligned.
            GameObject blank = new GameObject("Blank", typeof(RectTransform));
            blank.transform.SetParent(go.transform, false);
            FabricUI.AddLayout(blank, minWidth: FabricUI.S(24), preferredWidth: FabricUI.S(24));
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// Caption rows need no binding. A texture row gets its chips, size, trimmed name, tooltip,
        /// selection mark and a click handler tied to this entry.
        /// </summary>
        private static void BindTextureRow(RectTransform row, int i)
        {
            T2DSceneEntry e = _tlRows[i];
            if (e == null) return;
            // One chip or a count, never both.
            bool inSheet = e.HasSpritesheetOverride;
            // The spritesheet chip wins over the count. For example, an override with 3 loaded
            // sprites shows only S, no override with 3 shows N with "3", and neither shows Blank.
            bool magCap = !inSheet && e.LoadedIndividualCount > 0;
            row.Find("S").gameObject.SetActive(inSheet);
            Transform n = row.Find("N");
            n.gameObject.SetActive(magCap);
            if (magCap) n.GetComponentInChildren<Text>().text = e.LoadedIndividualCount.ToString();
            row.Find("Blank").gameObject.SetActive(!inSheet && !magCap);
            Text size = row.Find("Size").GetComponent<Text>();
            size.text = $"{e.Width}×{e.Height}";
            Text name = row.Find("Name").GetComponent<Text>();
            // The name gets the row width minus a fixed scaled margin and the size text's
            // preferred width.
            FitOrSet(name, e.DisplayName, row.rect.width - FabricUI.S(64) - size.preferredWidth);
            // The tooltip is set only when the name was trimmed, and cleared otherwise.
            KitTip.Set(name.gameObject, name.text != e.DisplayName ? e.DisplayName : null);
            bool selected = _hasSelection && _selected != null && _selected.RawName == e.RawName;
            KitParts.MarkSelected(row, selected);
            // The handler is replaced on every bind and captures this entry, so a recycled row
            // never acts on an earlier entry.
            row.GetComponent<KitClickable>().Click = () =>
            {
                // A new texture starts with no sprite picked and no sprite filter.
                _selected = e;
                _hasSelection = true;
                _selectedSprite = "";
                _spriteFilter = "";
                // Cleared without notify because RefreshLibrary runs just below; letting the
                // field's listener fire would refresh twice.
                _tlFilter.SetTextWithoutNotify("");
                _dumpStatus = null;
                PendingMiss = null;
                RefreshLibrary();
                RefreshPreview();
            };
        }

        /// <summary>
        /// The Edit button starts with no click handler. BindSpriteRow sets one for each bound
        /// name.
        /// </summary>
        private static RectTransform MakeSpriteRow(int kind, Transform parent)
        {
            // The row click picks the sprite for the preview; the button edits it.
            GameObject go = FabricUI.CreateHorizontalGroup(parent, "Sprite", 8,
                new RectOffset(FabricUI.SI(8), FabricUI.SI(8), FabricUI.SI(5), FabricUI.SI(5)));
            KitParts.SelectableRow(go);
            Text name = KitParts.Label(go.transform, "", 16, ColText, false);
            name.gameObject.name = "Name";
            name.raycastTarget = true;
            KitParts.Clip(name);
            FabricUI.AddLayout(name.gameObject, minWidth: 0, preferredWidth: -1, flexibleWidth: 1);
            KitButton.Create(go.transform, "Edit", Loc.T("Edit"), null, KitVariant.Quiet, KitSize.Small, "pencil");
            return (RectTransform)go.transform;
        }

        private static void BindSpriteRow(RectTransform row, int i)
        {
            string name = _tlSpriteRows[i];
            // The entry the row was bound against, not whatever is picked when the click arrives.
            T2DSceneEntry entry = _selected;
            var edit = row.Find("Edit").GetComponent<KitButton>();
            Text t = row.Find("Name").GetComponent<Text>();
            // The name gets the row width minus a fixed scaled margin and the Edit button's width.
            FitOrSet(t, name, row.rect.width - FabricUI.S(24) - ((RectTransform)edit.transform).rect.width);
            KitTip.Set(t.gameObject, t.text != name ? name : null);
            KitParts.MarkSelected(row, name == _selectedSprite);
            // An empty name gets a disabled Edit button.
            edit.Interactable = !string.IsNullOrEmpty(name);
            // The library refresh afterwards updates the Edit labels to show that the file now
            // exists.
            edit.Click = () => { if (entry != null) EditSprite(entry, name); RefreshLibrary(); };
            KitTip.Set(edit.gameObject, string.Format(Loc.T("{0}: opens in {1}"), name, EditorName()));
            ((RectTransform)row).GetComponent<KitClickable>().Click = () =>
            {
                // Clicking the picked sprite again unpicks it, and the preview falls back to the
                // atlas alone.
                _selectedSprite = _selectedSprite == name ? "" : name;
                _dumpStatus = null;
                RefreshLibrary();
                RefreshPreview();
            };
        }

        /// <summary>
        /// Clearing _tpShown makes the first RefreshPreview set up the viewports. RefreshPreview
        /// does nothing until _tpBody exists, so this must run first.
        /// </summary>
        internal static void BuildPreview(Transform col)
        {
            _tpShown = null;

            // Empty state.
            _tpEmpty = FabricUI.CreateColumn(col, "Empty", 10,
                new RectOffset(FabricUI.SI(24), FabricUI.SI(24), FabricUI.SI(24), FabricUI.SI(24)));
            ((VerticalLayoutGroup)_tpEmpty.GetComponent<VerticalLayoutGroup>()).childAlignment = TextAnchor.MiddleCenter;
            FabricUI.AddLayout(_tpEmpty, flexibleHeight: 1);

            Color c = ColWorldText;
            KitParts.Icon(_tpEmpty.transform, "target", new Color(c.r, c.g, c.b, 0.8f), TexRowH);
            var emptyTitle = KitParts.Label(_tpEmpty.transform, Loc.T("No texture selected"), 16, ColText, true);
            emptyTitle.fontStyle = FontStyle.Bold;
            emptyTitle.alignment = TextAnchor.UpperCenter;
            KitParts.Label(_tpEmpty.transform, Loc.T("Pick one in the world, or choose it from the list on the right, to see its atlas and sprites here."),
                14, ColMuted, true).alignment = TextAnchor.UpperCenter;

            _tpBody = FabricUI.CreateColumn(col, "Body", 5);

            // The readout: one tinted pill with the texture's name and its size.
            GameObject readout = FabricUI.CreateHorizontalGroup(_tpBody.transform, "Readout", 8,
                new RectOffset(FabricUI.SI(10), FabricUI.SI(10),
                    FabricUI.SI(8), FabricUI.SI(9)));
            var pill = readout.AddComponent<Image>();
            pill.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(5), FabricUI.SI(14));
            pill.type = Image.Type.Sliced;
            pill.color = ColTape;
            pill.raycastTarget = false;
            FabricUI.AddBorder(readout, ColBorder, 5, 1);
            _tpName = KitParts.Label(readout.transform, "", 16, ColText, false);
            FabricUI.AddLayout(_tpName.gameObject, flexibleWidth: 1);
            _tpSize = KitParts.Label(readout.transform, "", 14, ColFaint, false);
            _tpFit = KitFit.On(readout).Add(_tpName, 0f, true);

            // The two framings; each may shrink down to MinPictureH.
            _tpAtlas = KitViewport.Create(_tpBody.transform, "Atlas", 284);
            // Both viewports start at the same height; LetShrink lets each give up height down to
            // MinPictureH.
            _tpSprite = KitViewport.Create(_tpBody.transform, "Sprite", 284);
            _tpSprite.SetLabels(Loc.T("Sprite"), null);
            _tpAtlas.LetShrink(MinPictureH);
            _tpSprite.LetShrink(MinPictureH);

            // The backdrop, persisted in the config.
            StitchworkConfig cfg = Plugin.Config;
            // The first callback repaints both viewports; the second saves the choice into the
            // config.
            _tpBackdrop = KitBackdrop.Create(_tpBody.transform,
                cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity,
                PaintBackdrop,
                (white, opacity) => { cfg.PreviewBackdropWhite = white; cfg.PreviewBackdropOpacity = opacity; });
            // Paints both viewports once with the saved values, now that both exist.
            PaintBackdrop(cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity);

            KitParts.QuietHeader(_tpBody.transform, Loc.T("Dump"));

            // Three dumps: the atlas, every sprite as its own file, and the picked sprite.
            Transform dumps = KitParts.Row(_tpBody.transform, "Dumps", 8);
            // Each dump goes through Dump, which ignores the click without a selection and
            // refreshes the preview afterwards.
            KitButton dumpAtlas = KitButton.Create(dumps, "Atlas", Loc.T("Atlas"), () => Dump(() => DumpAtlasOnly(_selected)), KitVariant.Default, KitSize.Small);
            KitButton dumpAll = KitButton.Create(dumps, "All", Loc.T("All sprites"), () => Dump(() => DumpAllSprites(_selected)), KitVariant.Default, KitSize.Small);
            _tpDumpSprite = KitButton.Create(dumps, "Sprite", Loc.T("Sprite"), () => Dump(() => DumpSingleSprite(_selected, _selectedSprite)), KitVariant.Default, KitSize.Small);
            KitParts.Share(dumpAtlas);
            KitParts.Share(dumpAll);
            KitParts.Share(_tpDumpSprite);

            FabricUI.CreateSeparator(_tpBody.transform);

            _tpActions = ActionRows.Create(_tpBody.transform);
            _tpDumpStatus = KitParts.Label(_tpBody.transform, "", 14, ColFaint, true);

            // Takes up the remaining height below the controls.
            GameObject free = new GameObject("Free", typeof(RectTransform));
            free.transform.SetParent(_tpBody.transform, false);
            FabricUI.AddLayout(free, minHeight: 0, flexibleHeight: 1);

            RefreshPreview();
        }

        private static void PaintBackdrop(bool white, float opacity)
        {
            var shown = KitBackdrop.Colour(white, opacity);
            // Null checks let this run while the viewports are not yet built.
            if (_tpAtlas != null) _tpAtlas.SetBackdrop(shown);
            if (_tpSprite != null) _tpSprite.SetBackdrop(shown);
        }

        // Re-reads the backdrop settings from the config.
        internal static void SyncBackdrop()
        {
            // Does nothing before the preview is built. Otherwise it pushes the config values into
            // both the control and the viewports.
            if (_tpBackdrop == null) return;
            StitchworkConfig set = Plugin.Config;
            _tpBackdrop.Set(set.PreviewBackdropWhite, set.PreviewBackdropOpacity);
            PaintBackdrop(set.PreviewBackdropWhite, set.PreviewBackdropOpacity);
        }

        // Runs a dump action on the current selection, then refreshes the preview.
        private static void Dump(Action run)
        {
            // The status line set by the action shows once RefreshPreview runs.
            if (!_hasSelection || _selected == null) return;
            run();
            RefreshPreview();
        }

        /// <summary>
        /// The viewports are set up again only when the key changes; the buttons, action rows and
        /// status line are updated on every call.
        /// </summary>
        internal static void RefreshPreview()
        {
            if (_tpBody == null) return;
            // A selection whose native texture is null shows the empty state, the same as no
            // selection.
            bool sel = _hasSelection && _selected != null && _selected.NativeTexture != null;
            // Active states are set only when they differ.
            if (_tpEmpty.activeSelf == sel) _tpEmpty.SetActive(!sel);
            if (_tpBody.activeSelf != sel) _tpBody.SetActive(sel);
            // Forgetting the key makes the next real selection set up the viewports again, even if
            // it is the same one.
            if (!sel) { _tpShown = null; return; }

            T2DSceneEntry e = _selected;
            bool inSprite = !string.IsNullOrEmpty(_selectedSprite);
            // The preview is set up again only when the texture, the sprite or the native
            // texture instance changed.
            string key = e.RawName + "|" + _selectedSprite + "|" + e.NativeTexture.GetInstanceID();
            if (key != _tpShown)
            {
                _tpShown = key;
                int n = e.SpriteNames.Count;
                _tpSize.text = $"{e.Width}×{e.Height} · " + string.Format(n == 1 ? Loc.T("{0} sprite") : Loc.T("{0} sprites"), n);
                _tpFit.Set(_tpName, e.DisplayName);
                _tpFit.Invalidate();

                // FindSceneSprite runs only when a sprite name is picked; with none picked, live
                // stays null.
                Sprite live = inSprite ? T2DLoader.FindSceneSprite(e.RawName, _selectedSprite) : null;
                // Width and height must be positive, because the UV maths below divides by them.
                bool hasSprite = live != null && live.texture != null && live.texture.width > 0 && live.texture.height > 0;
                // Converts the pixel rect to UVs. For example, a 32×32 rect at (64,128) in a
                // 256×256 texture gives (0.25, 0.5, 0.125, 0.125).
                Rect r = !hasSprite ? new Rect() : new Rect(live.textureRect.x / live.texture.width, live.textureRect.y / live.texture.height, live.textureRect.width / live.texture.width, live.textureRect.height / live.texture.height);
                _tpAtlas.SetTexture(e.NativeTexture, new Rect(0, 0, 1, 1));
                // A null box draws no highlight on the atlas.
                _tpAtlas.SetUvBox(hasSprite ? r : (Rect?)null);
                _tpAtlas.SetLabels(Loc.T("Atlas"), inSprite ? _selectedSprite : Loc.T("none selected"));

                // Shows the live sprite's texture cropped to its UV rect; without a live sprite
                // the viewport gets no texture and shows a message.
                _tpSprite.SetTexture(hasSprite ? live.texture : null, r);
                _tpSprite.SetMessage(!inSprite ? Loc.T("Select a sprite in the list") : !hasSprite ? Loc.T("No live sprite for this name") : null);
            }

            // Dumping a single sprite needs a picked sprite.
            _tpDumpSprite.Interactable = inSprite;

            _tpActions.Refresh();
            _tpDumpStatus.gameObject.SetActive(!string.IsNullOrEmpty(_dumpStatus));
            _tpDumpStatus.text = _dumpStatus ?? "";
            // Confirm colour only when the last action wrote a file; otherwise faint.
            _tpDumpStatus.color = _dumpWrote ? ColConfirmText : ColFaint;
        }
    }
}
