/*
 * Drives two panels for browsing the scene's textures and their sprite frames. The library panel
 * has a searchable texture list and a filterable sprite list, and the preview panel shows the
 * atlas and the chosen frame with dump buttons. Both panels read one set of static fields: the
 * entry list, the selection, the filters and the last dump's status. Outside picks go through
 * SelectEntry and are applied by ApplyPending at the start of RefreshLibrary, which also re-scans
 * lazily when _needsRefresh is set. Edit actions copy a dump, making one first if needed, into the
 * tree the loader reads and open it in an external editor. Dump actions write only to the dump
 * trees and report on a status line.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Stitchwork.GUI;

public static class T2DTextureController
{
    /// <summary>
    /// Scene texture list, replaced whole by Refresh. The search filter and the pending-pick lookup
    /// both run over it.
    /// </summary>
    private static List<T2DSceneEntry> _entries = new();
    /// <summary>
    /// Starts true so the first ApplyPending scans the scene. SelectEntry, RequestRefresh and the
    /// library's refresh button set it again.
    /// </summary>
    private static bool _needsRefresh = true;
    /// <summary>
    /// Read only together with _hasSelection. Refresh can clear the flag while this reference still
    /// points at a vanished entry.
    /// </summary>
    private static T2DSceneEntry? _selected;
    /// <summary>
    /// Cleared by Refresh when the selected raw name is gone from a fresh scan.
    /// </summary>
    private static bool _hasSelection;
    /// <summary>
    /// Edit and OpenSelectedFolder fall back to the whole texture only while this is empty.
    /// </summary>
    private static string _selectedSprite = ""; // empty = no sprite selected
    /// <summary>
    /// Matched case-insensitively against each entry's DisplayName in RefreshLibrary.
    /// </summary>
    private static string _searchFilter = "";
    /// <summary>
    /// Matched case-insensitively as a substring of each sprite name of the selected entry.
    /// </summary>
    private static string _spriteFilter = "";
    /// <summary>
    /// Raw texture name of a queued pick. ApplyPending clears it after one attempt, whether or not
    /// it matched.
    /// </summary>
    private static string? _pendingSelectTex;
    private static string? _pendingSelectSprite;
    /// <summary>
    /// Result line of the last dump action. It is cleared whenever a new texture or sprite is
    /// selected.
    /// </summary>
    private static string? _dumpStatus;
    /// <summary>
    /// True only when the last dump wrote a file. It picks the confirm colour for the status line.
    /// </summary>
    private static bool _dumpWrote;

    /// <summary>
    /// Row heights and list sizes are unscaled and pass through FabricUI.S before use.
    /// </summary>
    private const float TexRowH = 32f;
    private const float CaptionRowH = 26f;
    private const float SpriteRowH = 30f;
    private const float TexListH = 190f;
    private const float ViewportH = 284f;
    /// <summary>
    /// Row kinds tell KitList which template to build. The texture list uses KindTexture and
    /// KindCaption.
    /// </summary>
    private const int KindTexture = 0;
    private const int KindCaption = 1;
    /// <summary>
    /// The sprite list has a single kind, so its value only needs to be distinct within that list.
    /// </summary>
    private const int KindSprite = 0;

    // Preview panel
    private static GameObject _tpEmpty = null!;
    private static GameObject _tpBody = null!;
    private static Text _tpName = null!;
    private static Text _tpSize = null!;
    private static Text _tpDumpStatus = null!;
    private static KitFit _tpFit = null!;
    private static KitViewport _tpAtlas = null!;
    private static KitViewport _tpSprite = null!;
    private static KitBackdrop _tpBackdrop = null!;
    private static KitButton _tpDumpSprite = null!;
    /// <summary>
    /// Identity key of what the preview shows. Viewports are retargeted only when it changes, and
    /// setting it to null forces a redraw.
    /// </summary>
    private static string? _tpShown;

    // Library panel
    private static GameObject _tlPickBig = null!;
    private static GameObject _tlNoTexture = null!;
    private static GameObject _tlEditRow = null!;
    private static GameObject _tlFilterRow = null!;
    private static GameObject _tlSearchClear = null!;
    private static GameObject _tlFilterClear = null!;
    private static RectTransform? _tlPicked;
    private static Text _tlPickedName = null!;
    private static Text _tlPickedSize = null!;
    private static Text _tlMiss = null!;
    private static Text _tlEmpty = null!;
    private static Text _tlSpriteCount = null!;
    private static KitFit _tlPickedFit = null!;
    private static InputField _tlSearch = null!;
    private static InputField _tlFilter = null!;
    private static KitList _tlTextures = null!;
    private static KitList _tlSprites = null!;
    private static KitButton _tlEdit = null!;
    /// <summary>
    /// Joined row keys from the last layout. When a key is unchanged the list rebinds instead of
    /// being laid out again.
    /// </summary>
    private static string? _tlTexSig;
    private static string? _tlSpriteSig;
    /// <summary>
    /// Visible texture rows in order. A null entry marks the single "Standalone" caption row.
    /// </summary>
    private static readonly List<T2DSceneEntry?> _tlRows = new();
    /// <summary>
    /// Filtered, sorted sprite names of the selected entry, indexed by the sprite list's slots.
    /// </summary>
    private static readonly List<string> _tlSpriteRows = new();

    /// <summary>
    /// Queues a selection (texture and, optionally, one of its sprites) that the
    /// next refresh applies. Nothing is written to disk.
    /// </summary>
    public static void SelectEntry(string rawTexName, string spriteName)
    {
        _pendingSelectTex = rawTexName;
        // A null sprite becomes empty, which means the whole texture is selected.
        _pendingSelectSprite = spriteName ?? "";
        // Forces ApplyPending to re-scan, so a freshly spawned texture can be found.
        _needsRefresh = true;
    }

    #region validation
    
    /// <summary>
    /// A picked texture that is not in the browser's entry list, e.g. a
    /// transient effect whose renderer despawned before the list refreshed.
    /// The panel shows the name plus a one-line pause hint instead of going
    /// silent.
    /// </summary>
    internal static string? PendingMiss { get; private set; }

    internal static bool ApplyPending()
    {
        // Re-scans first so the lookup below sees the current scene.
        if (_needsRefresh) Refresh();

        // False tells RefreshLibrary no new pick arrived, so it neither clears the fields nor
        // scrolls.
        if (_pendingSelectTex == null) return false;
        // Exact ordinal match on the raw name. Display names are not used to find the target.
        var entry = _entries.Find(e =>
            string.Equals(e.RawName, _pendingSelectTex, System.StringComparison.Ordinal));
        if (entry != null)
        {
            _selected = entry;
            _hasSelection = true;
            _selectedSprite = _pendingSelectSprite;
            // Both filters are cleared so the picked texture and sprite are not hidden by an old
            // search.
            _spriteFilter = "";
            _searchFilter = "";
            PendingMiss = null;
            _dumpStatus = null;
        }
        else
        {
            // Surface it instead of vanishing the intent: a picked transient
            // particle effect unloads within a frame and is simply no longer in
            // the browser list.
            Plugin.Logger.LogWarning(
                $"[T2DView] Pick target '{_pendingSelectTex}' is not in the current entry list — the renderer likely despawned before the browser refreshed (transient particle). Selection dropped. Tip: pause with DebugMod while the effect is alive, then pick.");
            // Shows the cleaned name when cleaning succeeds, otherwise the raw name as given.
            PendingMiss = T2DUtil.CleanTextureName(_pendingSelectTex) ?? _pendingSelectTex;
        }
        // Cleared in both branches, so a missed pick is reported once and never retried.
        _pendingSelectTex = null;
        _pendingSelectSprite = null;
        return entry != null;
    }

    /// <summary>
    /// The paths a sprite frame lives at, and the label for where it lives.
    ///   T2D spritesheet: Sprites/T2D/{map}/{sprite}.png
    ///   unique texture:  Sprites/T2D/_standalone/{name}.png
    /// Keeping the two trees apart stops the two kinds overwriting each other.
    /// </summary>
    private static void ResolveSpritePaths(T2DSceneEntry entry, string spriteName,
        out string loadDir, out string loadPath, out string dumpPath, out string label)
    {
        // Worked example: CleanName "hero" and sprite "idle_01" give loadPath
        // LoadPath/T2D/hero/idle_01.png, dumpPath DumpPath/hero/idle_01.png and label
        // "hero/idle_01".
        if (entry.IsT2D)
        {
            loadDir = Path.Combine(SpriteLoader.LoadPath, "T2D", entry.CleanName);
            loadPath = Path.Combine(loadDir, spriteName + ".png");
            dumpPath = Path.Combine(T2DDumper.DumpPath, entry.CleanName, spriteName + ".png");
            label = entry.CleanName + "/" + spriteName;
        }
        else
        {
            // The raw name is sanitized for the file system. The sprite name plays no part here,
            // since a unique texture maps to one file.
            var name = T2DUtil.SanitizeForFilesystem(entry.RawName);
            loadDir = Path.Combine(SpriteLoader.LoadPath, "T2D", "_standalone");
            loadPath = Path.Combine(loadDir, name + ".png");
            dumpPath = Path.Combine(T2DDumper.StandaloneDumpPath, name + ".png");
            label = "_standalone/" + name;
        }
    }

    /// <summary>
    /// The pre-0.9.1 dump paths. A dump already on disk from before must still
    /// open in the editor, not be silently re-dumped — so the editor falls back
    /// to it when the new tree has no file. Files stay.
    /// </summary>
    private static string? FindLegacyFrameDump(T2DSceneEntry entry, string spriteName)
    {
        if (entry.IsT2D)
        {
            // Legacy sheet frames sit under LegacyDumpPath/{clean}/{sprite}.png, and null means
            // none exists.
            var t = Path.Combine(T2DDumper.LegacyDumpPath, entry.CleanName, spriteName + ".png");
            return File.Exists(t) ? t : null;
        }
        // Unique textures are tried first flat in the legacy root, then under its _standalone
        // folder. The first existing file wins.
        var name = T2DUtil.SanitizeForFilesystem(entry.RawName);
        var flat = Path.Combine(T2DDumper.LegacyDumpPath, name + ".png");
        if (File.Exists(flat)) return flat;
        var standalone = Path.Combine(T2DDumper.LegacyDumpPath, "_standalone", name + ".png");
        return File.Exists(standalone) ? standalone : null;
    }

    /// <summary>
    /// Put an editable copy of a sprite frame where the loader reads it, seeded
    /// from the dump when there is no copy yet, and open it.
    /// </summary>
    private static bool EditSprite(T2DSceneEntry entry, string spriteName)
    {
        // displayPath is used only in log messages.
        ResolveSpritePaths(entry, spriteName, out var loadDir, out var loadPath, out var dumpPath, out var displayPath);

        // An existing edit copy is opened as it is; only a missing one is seeded.
        if (!File.Exists(loadPath))
        {
            // A dump whose size disagrees with the live Sprite.rect (e.g. one left
            // over from an older game build) is deleted and dumped again, so the
            // edited frame lines up with the running game.
            var liveSprite = T2DLoader.FindSceneSprite(entry.RawName, spriteName);
            // Seed order is the new dump, then a legacy dump, then the new dump path. That last
            // path does not exist yet, so the steps below dump into it.
            string? seedPath = File.Exists(dumpPath) ? dumpPath : FindLegacyFrameDump(entry, spriteName) ?? dumpPath;
            // The size check needs a live sprite. Without one, any existing seed is used
            // unchecked.
            if (File.Exists(seedPath) && liveSprite != null)
            {
                var (dw, dh) = IOUtil.ReadPngDimensions(seedPath);
                // Rect sizes are truncated to int. For example, a 64x48 PNG against a 64x50 rect
                // is a mismatch.
                if (dw != (int)liveSprite.rect.width || dh != (int)liveSprite.rect.height)
                {
                    Plugin.Logger.LogWarning(
                        $"[T2DTex] Existing dump for '{displayPath}' is {dw}x{dh} but the live sprite rect is " +
                        $"{(int)liveSprite.rect.width}x{(int)liveSprite.rect.height} — stale (older game build?). Re-dumping.");
                    File.Delete(IOUtil.LongSafe(seedPath));
                    // Points at the new dump path, which the next block then fills with a fresh
                    // dump.
                    seedPath = dumpPath;
                }
            }

            // Only a missing seed triggers a dump, and dumping needs the live sprite.
            if (!File.Exists(seedPath))
            {
                if (liveSprite == null)
                {
                    Plugin.Logger.LogError($"[T2DTex] Cannot find sprite '{spriteName}' to dump");
                    return false;
                }
                T2DDumper.HandleDump(liveSprite);
                // HandleDump is expected to write at dumpPath. The existence check that follows
                // confirms it did.
                seedPath = dumpPath;
            }
            if (!File.Exists(seedPath))
            {
                Plugin.Logger.LogError($"[T2DTex] Dump failed for '{displayPath}'");
                return false;
            }
            IOUtil.EnsureDirectoryExists(loadDir);
            // The edit copy is created here. Later calls find it and skip this whole block.
            File.Copy(seedPath, loadPath, overwrite: true);
            ReloadToast.Record(ReloadToast.Kind.T2D, loadPath);
            // The flag makes the loader pick up the new file in the running game.
            SpriteFileWatcher.ReloadT2DSprites = true;
        }

        // Registered on every call, including when the copy already existed, so later saves from
        // the editor are watched.
        SpriteFileWatcher.RegisterHotFile(loadPath, isT2D: true);
        IOUtil.OpenForEdit(loadPath);
        return true;
    }

    /// <summary>
    /// Where a sheet's editable full image lives: the atlas load tree, under T2D/.
    /// </summary>
    private static void ResolveTexturePaths(T2DSceneEntry entry, out string loadDir, out string loadPath)
    {
        // Sheet entries use their clean name, and others use their sanitized raw name. Both go
        // flat in AtlasLoadPath/T2D.
        var name = entry.IsT2D ? entry.CleanName : T2DUtil.SanitizeForFilesystem(entry.RawName);
        loadDir = Path.Combine(SpriteLoader.AtlasLoadPath, "T2D");
        loadPath = Path.Combine(loadDir, name + ".png");
    }

    /// <summary>
    /// Put a sheet-sized editable copy where it replaces the in-game sheet. Seeded
    /// from the sheet dump (a legacy one included); when there is none, the live
    /// atlas is dumped first.
    /// </summary>
    private static bool EditTexture(T2DSceneEntry entry)
    {
        ResolveTexturePaths(entry, out var loadDir, out var loadPath);
        if (!File.Exists(loadPath))
        {
            // Looks for an existing sheet dump of this name and size, legacy trees included.
            var dump = T2DDumper.FindSheetDumpWithLegacy(entry.CleanName, entry.Width, entry.Height);
            if (dump == null)
            {
                // A Texture2D atlas is dumped as it is; a RenderTexture atlas is
                // read back through a blit first.
                if (entry.NativeTexture is Texture2D tex) T2DDumper.DumpAtlasTexture(tex);
                else BlitAndDumpAtlas(entry);
                // After a fresh dump only the new tree is searched, because that is where the dump
                // is written.
                dump = T2DDumper.FindSheetDump(entry.CleanName, entry.Width, entry.Height);
            }
            if (dump == null)
            {
                Plugin.Logger.LogError(
                    $"[T2DTex] Atlas dump failed for '{entry.CleanName}' — cannot create the edit file.");
                return false;
            }

            IOUtil.EnsureDirectoryExists(loadDir);
            File.Copy(dump, loadPath, overwrite: true);
            ReloadToast.Record(ReloadToast.Kind.T2D, loadPath);
            SpriteFileWatcher.ReloadT2DSprites = true;
        }

        SpriteFileWatcher.RegisterHotFile(loadPath, isT2D: true);
        IOUtil.OpenForEdit(loadPath);
        return true;
    }

    /// <summary>
    /// Standalone atlas dump — the exact image the game uses, at its real size.
    /// Separate action from DumpSingleSprite, with a visible result for every
    /// button press.
    /// </summary>
    private static void DumpAtlasOnly(T2DSceneEntry entry)
    {
        // A RenderTexture atlas goes through a GPU readback. BlitAndDumpAtlas also returns false
        // for a texture that is neither type.
        bool wrote = entry.NativeTexture is Texture2D tex
            ? T2DDumper.DumpAtlasTexture(tex)
            : BlitAndDumpAtlas(entry);

        Plugin.Logger.LogInfo(wrote
            ? $"[T2DTex] Dumped atlas '{entry.CleanName}'"
            : $"[T2DTex] Atlas '{entry.CleanName}': already dumped (or nothing to dump) — no file written");

        // These two fields feed the preview's status line, which Dump refreshes right after this
        // returns.
        _dumpWrote = wrote;
        _dumpStatus = wrote
            ? string.Format(Loc.T("Dumped atlas {0}."), entry.DisplayName)
            : string.Format(Loc.T("Atlas {0} is already dumped. No file written."), entry.DisplayName);
    }

    /// <summary>
    /// Single-sprite dump. Reports honestly: surfaces "nothing new written"
    /// instead of silently no-op-ing when the file already exists.
    /// </summary>
    private static void DumpSingleSprite(T2DSceneEntry entry, string spriteName)
    {
        // Reset first so the early returns below show the neutral colour.
        _dumpWrote = false;

        var sprite = T2DLoader.FindSceneSprite(entry.RawName, spriteName);
        if (sprite == null)
        {
            Plugin.Logger.LogWarning(
                $"[T2DTex] No live Sprite for '{entry.CleanName}/{spriteName}' — nothing to dump.");
            _dumpStatus = string.Format(Loc.T("No live sprite for {0}: nothing to dump."), spriteName);
            return;
        }
        // The scene sprite is one of the loader's own replacements, so its pixels are not dumped
        // as the original frame.
        if (T2DLoader.IsOurSprite(sprite))
        {
            Plugin.Logger.LogWarning(
                $"[T2DTex] '{entry.CleanName}/{spriteName}' shows a replacement and its vanilla sprite is not found — nothing to dump.");
            _dumpStatus = string.Format(Loc.T("{0} shows a replacement and its vanilla sprite is not found: nothing to dump."), spriteName);
            return;
        }

        // HandleDump returns false when the file already exists, and the status text reports that
        // case.
        _dumpWrote = T2DDumper.HandleDump(sprite);
        Plugin.Logger.LogInfo(_dumpWrote
            ? $"[T2DTex] Dumped sprite '{entry.CleanName}/{spriteName}'"
            : $"[T2DTex] Sprite '{entry.CleanName}/{spriteName}': already dumped — no file written");
        _dumpStatus = _dumpWrote
            ? string.Format(Loc.T("Dumped sprite {0}."), spriteName)
            : string.Format(Loc.T("Sprite {0} is already dumped. No file written."), spriteName);
    }

    /// <summary>
    /// Dump every frame of the selected entry. No-write frames are counted as
    /// skipped so the operator sees that "already dumped" is the common outcome.
    /// </summary>
    private static void DumpAllSprites(T2DSceneEntry entry)
    {
        // Worked example: 10 names with 3 written and 7 already dumped or missing give "Dumped 3
        // sprites".
        int wrote = 0, skipped = 0;
        foreach (var name in entry.SpriteNames)
        {
            var sprite = T2DLoader.FindSceneSprite(entry.RawName, name);
            // Missing sprites and replacement sprites count as skipped, alongside frames that
            // already have a dump.
            if (sprite == null || T2DLoader.IsOurSprite(sprite)) { skipped++; continue; }
            if (T2DDumper.HandleDump(sprite)) wrote++;
            else skipped++;
        }
        Plugin.Logger.LogInfo($"[T2DTex] Dumped {wrote} sprite(s) from '{entry.CleanName}', {skipped} skipped (already dumped or no vanilla sprite)");

        // Any written frame counts as a write and turns the status line to the confirm colour.
        _dumpWrote = wrote > 0;
        _dumpStatus = wrote > 0
            ? string.Format(Loc.T("Dumped {0} sprites from {1}."), wrote, entry.DisplayName)
            : string.Format(Loc.T("{0}: no new sprite to dump. Each one is dumped already, or has no vanilla sprite here."), entry.DisplayName);
    }

    /// <summary>
    /// Write the packed atlas as a PNG by blitting the GPU RenderTexture into a
    /// readable Texture2D. Returns false if the texture is not a RenderTexture
    /// or the dump already exists.
    /// </summary>
    private static bool BlitAndDumpAtlas(T2DSceneEntry entry)
    {
        // The null test also rejects a destroyed Unity object, since Unity's == treats destroyed
        // objects as null.
        if (entry.NativeTexture is not RenderTexture rt || rt == null) return false;
        var dumpPath = T2DDumper.SheetDumpWriteTarget(
            entry.CleanName, rt.width, rt.height);
        // An existing dump is never overwritten, and that case also returns false.
        if (File.Exists(dumpPath)) return false;

        // ReadPixels copies from the active RenderTexture, so the atlas is made active and the
        // previous one restored afterwards.
        var savedRT = RenderTexture.active;
        // The texture is RGBA32 at full atlas size and has no mipmaps.
        var tmp = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, mipChain: false);
        RenderTexture.active = rt;
        tmp.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
        tmp.Apply();
        RenderTexture.active = savedRT;

        IOUtil.EnsureDirectoryExists(T2DDumper.SheetDumpPath);
        File.WriteAllBytes(IOUtil.LongSafe(dumpPath), tmp.EncodeToPNG());
        // The temporary texture is destroyed once its PNG bytes are written.
        Object.Destroy(tmp);
        return true;
    }
    #endregion

    /// <summary>Drop the scene list and re-scan on the next draw.</summary>
    public static void RequestRefresh() => _needsRefresh = true;

    private static void Refresh()
    {
        // Cleared first so this re-scan runs only once per request.
        _needsRefresh = false;
        _entries = T2DLoader.GetSceneTextureEntries();
        Plugin.Logger.LogDebug($"[T2DView] Refresh: {_entries.Count} entries");

        // Reset stale sprite selection if texture changed
        if (_hasSelection)
        {
            // The selection survives a re-scan by raw name and is re-pointed at the new entry
            // object. That lets reference lookups such as _tlRows.IndexOf(_selected) match the new
            // list.
            var stillThere = _entries.Find(e =>
                string.Equals(e.RawName, _selected!.RawName, System.StringComparison.Ordinal));
            if (stillThere != null)
            {
                _selected = stillThere;
            }
            else
            {
                // The texture is gone, so the sprite choice goes with it and both panels show
                // their empty state.
                _hasSelection = false;
                _selectedSprite = "";
            }
        }
    }

    #region panels

    /// <summary>
    /// T2D PREVIEW panel — the fact sheet + viewports. Built once by the
    /// coordinator; RefreshPreview retargets.
    /// </summary>
    internal static void BuildPreview(Transform col)
    {
        // Reset so the first RefreshPreview draws in full.
        _tpShown = null;
        _tpEmpty = FabricUI.CreateColumn(col.transform, "Empty", 10f,
            new RectOffset(FabricUI.SI(24f), FabricUI.SI(24f),
                           FabricUI.SI(24f), FabricUI.SI(24f)));
        // The empty-state column centres its icon and text and stretches vertically.
        _tpEmpty.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.MiddleCenter;
        FabricUI.AddLayout(_tpEmpty, -1f, -1f, -1f, -1f, -1f, 1f);
        var mcol = GUIHelper.ColWorldText;
        KitParts.Icon(_tpEmpty.transform, "target", new Color(mcol.r, mcol.g, mcol.b, 0.8f), TexRowH);
        var noTex = KitParts.Label(_tpEmpty.transform, Loc.T("No texture selected"), 16, GUIHelper.ColText, true);
        noTex.fontStyle = FontStyle.Bold;
        noTex.alignment = TextAnchor.UpperCenter;
        KitParts.Label(_tpEmpty.transform,
            Loc.T("Pick one in the world, or choose it from the list on the right, to see its atlas and sprites here."),
            14, GUIHelper.ColMuted, true).alignment = TextAnchor.UpperCenter;

        _tpBody = FabricUI.CreateVerticalGroup(col.transform, "Body", 8f);
        var ro = FabricUI.CreateHorizontalGroup(_tpBody.transform, "Readout", 8f,
            new RectOffset(FabricUI.SI(10f), FabricUI.SI(10f), FabricUI.SI(8f), FabricUI.SI(9f)));
        var roImg = ro.AddComponent<Image>();
        roImg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(5f), FabricUI.SI(14f));
        roImg.type = Image.Type.Sliced;
        roImg.color = GUIHelper.ColTape;
        roImg.raycastTarget = false;
        FabricUI.AddBorder(ro, GUIHelper.ColBorder, 5, 1);
        _tpName = KitParts.Label(ro.transform, "", 16, GUIHelper.ColText, false);
        FabricUI.AddLayout(_tpName.gameObject, flex: 1f);
        _tpSize = KitParts.Label(ro.transform, "", 14, GUIHelper.ColFaint, false);
        _tpFit = KitFit.On(ro).Add(_tpName);

        _tpAtlas = KitViewport.Create(_tpBody.transform, "Atlas", ViewportH);
        _tpSprite = KitViewport.Create(_tpBody.transform, "Sprite", ViewportH);
        _tpSprite.SetLabels(Loc.T("Sprite"), null);

        // The background setting belongs to the same view as the panes it
        // backs: a dark plate hides the alpha of a white-on-transparent sheet.
        var cfg = Plugin.Config;
        // The backdrop control gets the saved values, a paint callback for the two panes and a
        // callback that stores changes in config.
        _tpBackdrop = KitBackdrop.Create(_tpBody.transform,
            cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity, PaintBackdrop,
            delegate(bool white, float opacity)
            {
                cfg.PreviewBackdropWhite = white;
                cfg.PreviewBackdropOpacity = opacity;
            });
        // Paints once now that both viewports exist.
        PaintBackdrop(cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity);

        KitParts.QuietHeader(_tpBody.transform, Loc.T("Dump"));
        var dr = KitParts.Row(_tpBody.transform, "Dumps", 8f).transform;
        // The lambdas read _selected when clicked, and Dump returns early when there is no
        // selection.
        var dumpAtlas = KitButton.Create(dr, "Atlas", Loc.T("Atlas"),
            () => Dump(() => DumpAtlasOnly(_selected!)), size: KitSize.Small);
        var dumpAll = KitButton.Create(dr, "All", Loc.T("All sprites"),
            () => Dump(() => DumpAllSprites(_selected!)), size: KitSize.Small);
        _tpDumpSprite = KitButton.Create(dr, "Sprite", Loc.T("Sprite"),
            () => Dump(() => DumpSingleSprite(_selected!, _selectedSprite)),
            size: KitSize.Small);
        // The three dump buttons are passed to KitParts.Share.
        KitParts.Share(dumpAtlas);
        KitParts.Share(dumpAll);
        KitParts.Share(_tpDumpSprite);
        _tpDumpStatus = KitParts.Label(_tpBody.transform, "", 14, GUIHelper.ColFaint, true);

        // Shows the empty or selected state right after building.
        RefreshPreview();
    }

    /// <summary>Runs a dump action on the selection and shows its result.</summary>
    private static void Dump(System.Action run)
    {
        // Does nothing without a selection, so the dump buttons are inert until a texture is
        // chosen.
        if (!_hasSelection || _selected == null) return;
        run();
        // Status text lives here, so a click that makes no new file says so
        // instead of doing nothing visible.
        RefreshPreview();
    }

    internal static void RefreshPreview()
    {
        // Returns early until BuildPreview has run.
        if (_tpBody == null) return;

        // A selection whose native texture is gone counts as empty.
        bool live = _hasSelection && _selected != null && _selected.NativeTexture != null;
        // SetActive is called only when the state differs.
        if (_tpEmpty.activeSelf == live) _tpEmpty.SetActive(!live);
        if (_tpBody.activeSelf != live) _tpBody.SetActive(live);
        if (!live) { _tpShown = null; return; }

        var e = _selected!;
        bool hasSprite = !string.IsNullOrEmpty(_selectedSprite);
        // Worked example: "hero|idle_01|12345". The instance id makes a reloaded texture with the
        // same name and sprite redraw.
        string id = e.RawName + "|" + _selectedSprite + "|" + e.NativeTexture.GetInstanceID();
        if (id != _tpShown)
        {
            _tpShown = id;
            int spriteCount = e.SpriteNames.Count;
            // Reads "{width}×{height} · N sprites", with the singular form used when N is 1.
            _tpSize.text = $"{e.Width}×{e.Height} · "
                + string.Format(spriteCount == 1 ? Loc.T("{0} sprite") : Loc.T("{0} sprites"),
                    spriteCount);
            _tpFit.Set(_tpName, e.DisplayName);
            _tpFit.Invalidate();

            var sprite = hasSprite ? T2DLoader.FindSceneSprite(e.RawName, _selectedSprite) : null;
            bool live2 = sprite != null && sprite.texture != null
                && sprite.texture.width > 0 && sprite.texture.height > 0;
            // The frame rect is normalised to 0..1. For example, textureRect (64,128,32,32) on a
            // 256x256 sheet gives (0.25, 0.5, 0.125, 0.125).
            Rect frameUv = live2
                ? new Rect(
                    sprite.textureRect.x / sprite.texture.width,
                    sprite.textureRect.y / sprite.texture.height,
                    sprite.textureRect.width / sprite.texture.width,
                    sprite.textureRect.height / sprite.texture.height)
                : default;

            // The atlas pane always shows the whole texture, and the frame is outlined on top only
            // when the sprite is live.
            _tpAtlas.SetTexture(e.NativeTexture, new Rect(0f, 0f, 1f, 1f));
            _tpAtlas.SetUvBox(live2 ? frameUv : (Rect?)null);
            _tpAtlas.SetLabels(Loc.T("Atlas"), hasSprite ? _selectedSprite : Loc.T("none selected"));
            // The sprite pane shows the same sheet cropped to the frame's UV rect, or nothing when
            // there is no live sprite.
            _tpSprite.SetTexture(live2 ? sprite.texture : null, frameUv);
            // With no sprite selected it prompts for one. With a name but no live sprite it says
            // so, and otherwise it shows no message.
            _tpSprite.SetMessage(!hasSprite ? Loc.T("Select a sprite in the list")
                : !live2 ? Loc.T("No live sprite for this name") : null);
        }

        // These lines run on every call, outside the id check, so a dump result shows even when
        // the selection is unchanged.
        _tpDumpSprite.Interactable = hasSprite;
        _tpDumpStatus.gameObject.SetActive(!string.IsNullOrEmpty(_dumpStatus));
        _tpDumpStatus.text = _dumpStatus ?? "";
        _tpDumpStatus.color = _dumpWrote ? GUIHelper.ColConfirmText : GUIHelper.ColFaint;
    }

    private static void PaintBackdrop(bool white, float opacity)
    {
        // One colour from the white or dark choice and the opacity is applied to both panes.
        Color bd = KitBackdrop.Colour(white, opacity);
        // The null checks let this run before the viewports exist.
        if (_tpAtlas != null) _tpAtlas.SetBackdrop(bd);
        if (_tpSprite != null) _tpSprite.SetBackdrop(bd);
    }

    /// <summary>Re-reads the backdrop from config and repaints.</summary>
    internal static void SyncBackdrop()
    {
        // Returns early until BuildPreview has created the control.
        if (_tpBackdrop == null) return;
        var cfg = Plugin.Config;
        _tpBackdrop.Set(cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity);
        PaintBackdrop(cfg.PreviewBackdropWhite, cfg.PreviewBackdropOpacity);
    }

    /// <summary>T2D LIBRARY panel — Textures/Sprites lists + file actions.</summary>
    internal static void BuildLibrary(Transform col)
    {
        // Null signatures make the first RefreshLibrary lay out both lists in full.
        _tlSpriteSig = null;
        _tlTexSig = null;

        // The large pick button shows only with no selection. RefreshLibrary swaps it for the
        // compact picked bar below.
        _tlPickBig = KitButton.Create(col.transform, "Pick", Loc.T("Pick texture in world"),
            () => WorldPickMode.Enter(WorldPickMode.Preset.T2D), variant: KitVariant.World,
            icon: "target").gameObject;
        WorldPickMode.KeyTip(_tlPickBig);

        _tlPicked = FabricUI.CreateHorizontalGroup(
            col.transform, "Picked", 8f,
            new RectOffset(FabricUI.SI(10f), FabricUI.SI(6f), 0, 0)).transform
            as RectTransform;
        var pg = _tlPicked!.gameObject;
        // The picked bar has a fixed scaled height of 40.
        FabricUI.AddLayout(pg, -1f, FabricUI.S(40f), -1f, FabricUI.S(40f));
        var pimg = pg.AddComponent<Image>();
        pimg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6f), FabricUI.SI(16f));
        pimg.type = Image.Type.Sliced;
        var pc = GUIHelper.ColWorldFill;
        // World tint at 12% opacity for the fill and 55% for the border.
        pimg.color = new Color(pc.r, pc.g, pc.b, 0.12f);
        FabricUI.AddBorder(pg, new Color(pc.r, pc.g, pc.b, 0.55f), 6, 1);
        FabricUI.AddLayout(KitParts.Icon(pg.transform, "target", GUIHelper.ColWorldText, 16f).gameObject,
            FabricUI.S(16f), FabricUI.S(16f));
        _tlPickedName = KitParts.Label(pg.transform, "", 16, GUIHelper.ColText, false);
        _tlPickedName.fontStyle = FontStyle.Bold;
        FabricUI.AddLayout(_tlPickedName.gameObject, flex: 1f);
        _tlPickedSize = KitParts.Label(pg.transform, "", 14, GUIHelper.ColFaint, false);
        KitButton.Create(pg.transform, "Pick", Loc.T("Pick"),
            () => WorldPickMode.Enter(WorldPickMode.Preset.T2D), variant: KitVariant.WorldSmall,
            size: KitSize.Small, icon: "target", tip: Loc.T("Pick another texture in the world"));
        // KitFit fits the name into whatever the bar's other children leave free.
        _tlPickedFit = KitFit.On(pg).Add(_tlPickedName);

        // Search bar — appears at the top of the textures column.
        var searchRow = KitParts.Row(col.transform, "Search", 8f).transform;
        _tlSearch = KitParts.Field(searchRow, "TextureSearch", Loc.T("Search textures"), _searchFilter ?? "");
        // Each keystroke updates the search and relists the textures.
        _tlSearch.onValueChanged.AddListener(delegate (string q) { _searchFilter = q; RefreshLibrary(); });
        _tlSearchClear = ClearButton(_tlSearch);
        // Sets the flag so RefreshLibrary's ApplyPending re-scans the scene.
        KitButton.Create(searchRow, "Refresh", "",
            delegate { _needsRefresh = true; RefreshLibrary(); }, size: KitSize.IconSmall,
            icon: "refresh", tip: Loc.T("Refresh"));

        // Line that reports a missed pick, shown only while PendingMiss is set.
        _tlMiss = KitParts.Label(col.transform, "", 14, GUIHelper.ColFaint, true);

        _tlTextures = KitList.Create(col.transform, "Textures", MakeTextureRow,
            BindTextureRow);
        // Label for a list position: "Standalone" for the caption row, a name prefix for a
        // texture, and blank past the end.
        _tlTextures.PositionLabel = i =>
            i >= _tlRows.Count ? "" : _tlRows[i] == null
                ? Loc.T("Standalone") : KitList.Prefix(_tlRows[i]!.DisplayName);
        // The texture list has a fixed scaled height of TexListH.
        FabricUI.AddLayout(_tlTextures.gameObject, -1f, FabricUI.S(TexListH), -1f, FabricUI.S(TexListH), -1f, 0f);
        _tlEmpty = KitParts.Label(col.transform, "", 14, GUIHelper.ColFaint, true);

        // Separator before edit button
        FabricUI.CreateSeparator(col.transform, "Separator");

        // "Choose a texture" hint, then the Edit row
        _tlNoTexture = KitParts.Label(col.transform,
            Loc.T("Choose a texture to see its sprites."), 14, GUIHelper.ColFaint, true).gameObject;
        // Shown only with a selection, together with the filter row and the sprite list.
        var eRow = KitParts.Row(col.transform, "Edit", 8f).transform;
        _tlEditRow = eRow.gameObject;

        // The button and RosaryToll.Attach both route to EditSelected.
        _tlEdit = KitButton.Create(eRow, "Edit", "",
            () => EditSelected(), variant: KitVariant.Edit, size: KitSize.Small, icon: "pencil");
        RosaryToll.Attach(_tlEdit, EditSelected);
        KitParts.Share(_tlEdit);
        // Opens the folder that Edit writes into for the current selection.
        KitButton.Create(eRow, "Folder", "", OpenSelectedFolder, size: KitSize.IconSmall,
            icon: "folder", tip: Loc.T("Open folder"));

        // Filter row — only shown when a texture is selected
        var filterRow = KitParts.Row(col.transform, "Filter", 8f).transform;
        _tlFilterRow = filterRow.gameObject;

        _tlSpriteCount = KitParts.Label(filterRow, "", 14, GUIHelper.ColMuted, false);

        // The sprite filter is kept in _spriteFilter, which the sprite list reads on each relist.
        _tlFilter = KitParts.Field(filterRow, "SpriteFilter", Loc.T("Filter sprites"), _spriteFilter ?? "");
        _tlFilter.onValueChanged.AddListener(delegate (string q) { _spriteFilter = q; RefreshLibrary(); });
        _tlFilterClear = ClearButton(_tlFilter);

        _tlSprites = KitList.Create(col.transform, "Sprites", MakeSpriteRow,
            BindSpriteRow);
        // Label for a sprite position is a prefix of its name, and blank past the end.
        _tlSprites.PositionLabel = i => i < _tlSpriteRows.Count ? KitList.Prefix(_tlSpriteRows[i]) : "";

        RefreshLibrary();
    }

    private static GameObject ClearButton(InputField field)
    {
        // Clearing the text fires onValueChanged, so the filter field and lists update through
        // their own listeners.
        var b = KitButton.Create(field.transform, "Clear", "",
            () => field.text = "", variant: KitVariant.Ghost, size: KitSize.IconSmall, icon: "x",
            tip: Loc.T("Clear")).gameObject;
        // Placed outside the layout, anchored at the field's right edge and vertically centred,
        // with a scaled 28x28 size.
        FabricUI.AddLayout(b, ignoreLayout: true);
        var rt = b.transform as RectTransform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(1f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(FabricUI.S(28f), FabricUI.S(28f));
        return b;
    }

    private static void FitOrSet(Text t, string s, float w)
    {
        // A width of 1 or less means the row is not laid out yet, so the full text is set without
        // fitting.
        if (w > 1f) KitText.Fit(t, s, w);
        else t.text = s;
    }

    /// <summary>The configured editor's name, for action hints.</summary>
    private static string EditorName()
    {
        // A null config or a blank setting falls back to the default-app wording. For example,
        // "/opt/tools/imgedit" shows as "imgedit".
        string configured = Plugin.Config != null
            ? (Plugin.Config.ExternalImageEditor ?? "").Trim() : "";
        return configured.Length > 0
            ? Path.GetFileNameWithoutExtension(configured)
            : Loc.T("the system default app for .png");
    }

    /// <summary>Applies a pending selection and re-reads both lists. KitList
    /// diffs the rows and virtualises them.</summary>
    internal static void RefreshLibrary()
    {
        // Returns early until BuildLibrary has run.
        if (_tlTextures == null) return;
        // ApplyPending has already cleared the backing filters. The fields are emptied without
        // notify so they match without firing a second relist.
        bool hadPending = ApplyPending();
        if (hadPending)
        {
            _tlSearch.SetTextWithoutNotify("");
            _tlFilter.SetTextWithoutNotify("");
        }

        bool some = _hasSelection && _selected != null;
        _tlPickBig.SetActive(!some);
        _tlPicked.gameObject.SetActive(some);
        if (some)
        {
            // The fit is invalidated only when the size text changes.
            var size = $"{_selected!.Width}×{_selected.Height}";
            if (_tlPickedSize.text != size)
            {
                _tlPickedSize.text = size;
                _tlPickedFit.Invalidate();
            }
            _tlPickedFit.Set(_tlPickedName, _selected.DisplayName);
        }
        _tlSearchClear.SetActive(!string.IsNullOrEmpty(_searchFilter));
        _tlMiss.gameObject.SetActive(PendingMiss != null);
        if (PendingMiss != null)
            _tlMiss.text = string.Format(
                Loc.T("{0} is not in this scene's list. Pause the game while the effect is alive, then pick."),
                PendingMiss);

        _tlRows.Clear();
        bool caption = false;
        // Entries are kept only when their display name contains the search, ignoring case.
        foreach (var e in _entries)
        {
            if (!string.IsNullOrEmpty(_searchFilter) && !e.DisplayName.Contains(_searchFilter, System.StringComparison.OrdinalIgnoreCase))
                continue;
            // The null caption row is inserted once, before the first non-T2D entry that passes
            // the filter.
            if (!e.IsT2D && !caption)
            {
                caption = true;
                _tlRows.Add(null);
            }
            _tlRows.Add(e);
        }

        // The caption row is left out of the count, so a caption alone still shows the empty
        // message.
        int texCount = _tlRows.Count(r => r != null);
        _tlTextures.gameObject.SetActive(texCount > 0);
        _tlEmpty.gameObject.SetActive(texCount == 0);
        _tlEmpty.text = string.IsNullOrEmpty(_searchFilter)
            ? Loc.T("No T2D textures tracked yet. Load a save to populate.")
            : Loc.T("No matches.");
        // Worked example: rows [a, caption, b] give "a|-|b".
        string texSig = string.Join("|", _tlRows.Select(r =>
            r == null ? "-" : r.RawName));
        if (texSig != _tlTexSig)
        {
            _tlTexSig = texSig;
            var kinds = new List<int>(_tlRows.Count);
            var heights = new List<float>(_tlRows.Count);
            foreach (var r in _tlRows)
            {
                kinds.Add(r == null ? KindCaption : KindTexture);
                heights.Add(FabricUI.S(r == null ? CaptionRowH : TexRowH));
            }
            // SetItems rebuilds the slots. Otherwise Rebind refreshes the existing rows' chips,
            // sizes and selection marks.
            _tlTextures.SetItems(kinds, heights);
        }
        else _tlTextures.Rebind();

        // Scroll the row for the current selection into view — once, when a
        // new selection arrives.
        if (hadPending && some)
        {
            // IndexOf compares references, which works because Refresh re-points _selected into
            // the new list.
            int ti = _tlRows.IndexOf(_selected);
            if (ti >= 0) _tlTextures.ScrollTo(ti);
        }

        _tlNoTexture.SetActive(!some);
        _tlEditRow.SetActive(some);
        _tlFilterRow.SetActive(some);
        _tlSprites.gameObject.SetActive(some);
        // With no selection the sprite list stays hidden and is not rebuilt.
        if (!some) return;

        _tlFilterClear.SetActive(!string.IsNullOrEmpty(_spriteFilter));
        _tlSpriteCount.text = string.Format(Loc.T("Sprites ({0})"), _selected!.SpriteNames.Count);
        RefreshEditButton();

        _tlSpriteRows.Clear();
        // Names are filtered by a case-insensitive substring match, then sorted.
        _tlSpriteRows.AddRange((string.IsNullOrEmpty(_spriteFilter)
            ? _selected.SpriteNames
            : _selected.SpriteNames.Where(n => n.IndexOf(_spriteFilter, System.StringComparison.OrdinalIgnoreCase) >= 0))
            .OrderBy(n => n));
        // The raw name is part of the key, so switching to another texture with the same sprite
        // names still lays the list out again.
        string spriteSig = _selected.RawName + "|" + string.Join("|", _tlSpriteRows);
        if (spriteSig != _tlSpriteSig)
        {
            _tlSpriteSig = spriteSig;
            var kinds = new List<int>(_tlSpriteRows.Count);
            var heights = new List<float>(_tlSpriteRows.Count);
            for (int i = 0; i < _tlSpriteRows.Count; i++)
            {
                kinds.Add(KindSprite);
                heights.Add(FabricUI.S(SpriteRowH));
            }
            _tlSprites.SetItems(kinds, heights);
        }
        else _tlSprites.Rebind();

        // Scrolls to the picked sprite only once, on the refresh that applied the pick.
        if (hadPending && !string.IsNullOrEmpty(_selectedSprite))
        {
            int si = _tlSpriteRows.IndexOf(_selectedSprite);
            if (si >= 0) _tlSprites.ScrollTo(si);
        }
    }

    /// <summary>
    /// The label names what the click will actually do: editing a sprite frame you
    /// already own just opens it, while choosing a frame with no copy yet writes
    /// one from vanilla first.
    /// </summary>
    private static void RefreshEditButton()
    {
        bool hasSprite = !string.IsNullOrEmpty(_selectedSprite);
        // An entry with no sprite names is edited as a whole texture.
        bool isSheet = _selected!.SpriteNames.Count == 0;

        // A resolved path, not "File.Exists on a guessed one" — a guess at a
        // path that no longer exists silently relabels an existing edit as new.
        string? edit = null;
        if (hasSprite)
        {
            ResolveSpritePaths(_selected, _selectedSprite, out _, out edit, out _, out _);
        }
        else if (isSheet)
        {
            ResolveTexturePaths(_selected, out _, out edit);
        }
        bool exists = edit != null && File.Exists(edit);

        // A texture that has sprites but none selected leaves Edit disabled.
        _tlEdit.Interactable = hasSprite || isSheet;
        // The label says whether the click opens an existing copy or creates one from the dump
        // first.
        _tlEdit.SetLabel(exists ? Loc.T("Edit (opens your file)") : Loc.T("Edit (new from vanilla)"));
        var toned = exists ? KitVariant.Edit : KitVariant.Default;
        // The variant is switched only when it differs.
        if (_tlEdit.Variant != toned) _tlEdit.SetVariant(toned, force: true);
        KitTip.Set(_tlEdit.gameObject, exists
            ? string.Format(Loc.T("Opens your file in {0}"), EditorName())
            : hasSprite
                ? string.Format(Loc.T("Writes the vanilla sprite to Sprites/T2D/, then opens it in {0}"), EditorName())
                : string.Format(Loc.T("Writes the vanilla texture to Spritesheets/T2D/, then opens it in {0}"), EditorName()));
    }

    /// <summary>The one editor action — file management, not the dump button.
    /// Edits write to the editable trees; the dump trees stay as reference.</summary>
    private static bool EditSelected()
    {
        if (!_hasSelection || _selected == null) return false;
        // With no sprite chosen, && skips EditTexture for entries that have sprites and returns
        // false.
        bool ok = !string.IsNullOrEmpty(_selectedSprite)
            ? EditSprite(_selected, _selectedSprite)
            : _selected.SpriteNames.Count == 0 && EditTexture(_selected);
        // Relists so the Edit label switches to "opens your file" once the copy exists.
        RefreshLibrary();
        return ok;
    }

    /// <summary>
    /// Open the folder holding whatever Edit would write — the same resolver, so
    /// the button follows the editable tree instead of second-guessing it.
    /// </summary>
    private static void OpenSelectedFolder()
    {
        if (!_hasSelection || _selected == null) return;
        string dir, path;
        // Uses the same resolvers as Edit, so the folder matches where Edit writes.
        if (!string.IsNullOrEmpty(_selectedSprite))
            ResolveSpritePaths(_selected, _selectedSprite, out dir, out path, out _, out _);
        else
            ResolveTexturePaths(_selected, out dir, out path);
        // Opens the deepest folder on the way to dir that exists.
        IOUtil.OpenDeepestExisting(dir);
    }

    // Virtualised library lists: rows are pooled and re-bound to whatever
    // sits at each slot, so every callback reads visible state (the selected
    // rows / _tlSpriteRows) rather than capturing a row index at build time.

    private static RectTransform? MakeTextureRow(int kind, Transform parent)
    {
        // The caption row is plain text and has no click handler.
        if (kind == KindCaption)
        {
            var cap = FabricUI.CreateHorizontalGroup(
                parent, "Caption", 0f,
                new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f),
                               FabricUI.SI(6f), 0)).transform;
            KitParts.Label(cap, Loc.T("Standalone"), 13, GUIHelper.ColFaint, false);
            return cap as RectTransform;
        }

        var row = FabricUI.CreateHorizontalGroup(
            parent, "Texture", 8f,
            new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f),
                           FabricUI.SI(6f), FabricUI.SI(6f))).transform;
        // The children are named so BindTextureRow can find them with row.Find.
        KitParts.SelectableRow(row.gameObject);
        var name = KitParts.Label(row, "", 16, GUIHelper.ColText, false);
        name.name = "Name";
        name.raycastTarget = true;
        KitParts.Clip(name);
        FabricUI.AddLayout(name.gameObject, flex: 1f, minW: 0f);
        KitParts.Label(row, "", 14, GUIHelper.ColFaint, false).name = "Size";
        // Chips: S = spritesheet override, N = count of loaded individual sprites.
        var ovrChip = KitChip.Create(row, "S", KitChipTone.Ok);
        ovrChip.name = "S";
        KitTip.Set(ovrChip.gameObject,
            Loc.T("Spritesheet override"));
        var indChip = KitChip.Create(row, "0", KitChipTone.Pack);
        indChip.name = "N";
        KitTip.Set(indChip.gameObject,
            Loc.T("Loaded individual sprites"));
        // Reserved slot keeps names aligned across mixed rows.
        var blank = new GameObject("Blank", typeof(RectTransform));
        blank.transform.SetParent(row, false);
        FabricUI.AddLayout(blank, minW: FabricUI.S(24f), preferred: FabricUI.S(24f));
        return row as RectTransform;
    }

    private static void BindTextureRow(RectTransform row, int i)
    {
        var e = _tlRows[i];
        // The caption row has no data to bind.
        if (e == null) return; // the standalone caption never has data
        bool hasOverride = e.HasSpritesheetOverride;
        // An override takes precedence, so the count is shown only for entries without one.
        bool hasIndividual = !hasOverride && e.LoadedIndividualCount > 0;
        row.Find("S").gameObject.SetActive(hasOverride);
        var nArea = row.Find("N");
        nArea.gameObject.SetActive(hasIndividual);
        if (hasIndividual)
            nArea.GetComponentInChildren<Text>().text = e.LoadedIndividualCount.ToString();
        row.Find("Blank").gameObject.SetActive(!hasOverride && !hasIndividual);
        var sizeT = row.Find("Size").GetComponent<Text>();
        sizeT.text = $"{e.Width}×{e.Height}";
        var nameT = row.Find("Name").GetComponent<Text>();
        // The name gets the row width less a scaled 64 and the size text's width.
        FitOrSet(nameT, e.DisplayName, row.rect.width
            - FabricUI.S(64f) - sizeT.preferredWidth);
        // The tooltip carries the full name only when fitting shortened it.
        KitTip.Set(nameT.gameObject,
            nameT.text != e.DisplayName ? e.DisplayName : null);

        bool selected = _hasSelection && _selected != null && _selected.RawName == e.RawName;
        KitParts.MarkSelected(row, selected);
        // The handler is replaced on each bind and captures this slot's entry, because pooled rows
        // change entries.
        row.GetComponent<KitClickable>().Click = () =>
        {
            // Selecting a texture clears the sprite, its filter, the dump status and any
            // missed-pick line.
            _selected = e;
            _hasSelection = true;
            _selectedSprite = "";
            _spriteFilter = "";
            _tlFilter.SetTextWithoutNotify("");
            _dumpStatus = null;
            PendingMiss = null;
            RefreshLibrary();
            RefreshPreview();
        };
    }

    private static RectTransform? MakeSpriteRow(int kind, Transform parent)
    {
        var row = FabricUI.CreateHorizontalGroup(
            parent, "Sprite", 8f,
            new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f),
                           FabricUI.SI(5f), FabricUI.SI(5f))).transform;
        KitParts.SelectableRow(row.gameObject);
        var name = KitParts.Label(row, "", 16, GUIHelper.ColText, false);
        name.name = "Name";
        name.raycastTarget = true;
        KitParts.Clip(name);
        FabricUI.AddLayout(name.gameObject, flex: 1f, minW: 0f);
        KitButton.Create(row, "Edit", Loc.T("Edit"), null, variant: KitVariant.Quiet,
            size: KitSize.Small, icon: "pencil");
        return row as RectTransform;
    }

    private static void BindSpriteRow(RectTransform row, int i)
    {
        // _selected is captured at bind time. A texture click relists, which binds the rows again.
        string name = _tlSpriteRows[i];
        var entry = _selected;
        var edit = row.Find("Edit").GetComponent<KitButton>();
        var label = row.Find("Name").GetComponent<Text>();
        // The label gets the row width less a scaled 24 and the Edit button's width.
        FitOrSet(label, name, row.rect.width - FabricUI.S(24f)
            - ((RectTransform)edit.transform).rect.width);
        KitTip.Set(label.gameObject, label.text != name ? name : null);
        KitParts.MarkSelected(row, name == _selectedSprite);
        edit.Interactable = !string.IsNullOrEmpty(name);
        // Edits that frame directly without changing the selection, then relists so the labels
        // update.
        edit.Click = () =>
        {
            if (entry != null) EditSprite(entry, name);
            RefreshLibrary();
        };
        KitTip.Set(edit.gameObject, string.Format(Loc.T("{0}: opens in {1}"), name, EditorName()));

        row.GetComponent<KitClickable>().Click = () =>
        {
            // Clicking the selected sprite again deselects it, which returns to the whole-texture
            // state.
            _selectedSprite = _selectedSprite == name ? "" : name;
            _dumpStatus = null;
            RefreshLibrary();
            RefreshPreview();
        };
    }
    #endregion
}
