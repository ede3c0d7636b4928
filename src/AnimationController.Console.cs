/*
 * Drives the selected clip's console card and its whole-clip workspace row. RefreshConsole
 * resolves the target sprite through ConsoleTarget, then rebuilds the reuse, anchor, identity and
 * sprite labels only when a composite key changes. After that it rereads the clip's workspace
 * facts at most every three seconds and redraws the workspace row and batch on every call. The
 * button handlers (edit, detach, anchor, compile, extract) set `_cnKey` to null or zero `_cnWsAt`,
 * so the next refresh rebuilds from the files they just wrote. Static fields such as `_cnKey`,
 * `_wcClip`, `_wcFacts`, `_cnWsAt` and `_compileNotes` carry this state between the refresh pass
 * and the handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;
using static Stitchwork.GUI.FabricUI;
using Loc = Stitchwork.Util.Loc;
using KitButton = Stitchwork.GUI.Kit.KitButton;
using KitTip = Stitchwork.GUI.Kit.KitTip;

namespace Stitchwork.Handlers;

/// <summary>The Sprites console's Animation tab: the rig library, the selected rig's
/// detail (clips with Preview + GIF, Details, Uses, Open folder), and the three workspace
/// steps run on the whole clip at once.</summary>
public static partial class AnimationController
{
    /// <summary>The sprite the console aims at for a clip: its current sprite while it
    /// plays, else its first frame. Never Tk2dSnapshot.active, so same-path rigs on other
    /// characters cannot leak in. False when the clip's sprite cannot be resolved.</summary>
    static private bool ConsoleTarget(AnimEntry e,
        out tk2dSpriteAnimationClip clip, out tk2dSpriteCollectionData coll, out int spriteId,
        out tk2dSpriteDefinition def, out string matName)
    {
        // The out values are cleared first, so a caller that reads `def` or `matName` after a
        // false return gets null rather than a stale value.
        def = null;
        matName = null;
        // TryResolveDisplay fills in the clip, collection and sprite id; its last two outputs are
        // not needed here.
        if (!TryResolveDisplay(e, out clip, out coll, out spriteId, out _, out _))
            return false;
        // An id outside the definitions array returns false instead of throwing on the index
        // below.
        if (coll == null || coll.spriteDefinitions == null ||
            spriteId < 0 || spriteId >= coll.spriteDefinitions.Length) return false;
        def = coll.spriteDefinitions[spriteId];
        // materialInst only exists once a renderer asks for it: plenty of sprites never
        // get one, and material is their name (Game.md).
        var mat = def.materialInst != null ? def.materialInst : def.material;
        // With no material there is no atlas name to show, so the sprite does not count as a
        // target.
        if (mat == null) return false;
        // The material instance is named "<atlas> (Instance)" and the atlas name already
        // sits in the path above it; the clip label has room for the atlas, not for both.
        matName = mat.name.Split(' ')[0];
        return true;
    }

    /// <summary>The external image editor, Path.GetFileName can name on its own; an empty
    /// setting means the system handler and says so.</summary>
    static private string EditorName()
    {
        // A missing config and a missing setting both become empty, and Trim makes a
        // whitespace-only setting count as empty too.
        var editor = (Plugin.Config?.ExternalImageEditor ?? "").Trim();
        // A configured path such as "C:/Tools/editor.exe" is shown as "editor".
        return editor.Length > 0
            ? Path.GetFileNameWithoutExtension(editor)
            : Loc.T("the system default app for .png");
    }

    /// <summary>The one global console under the list: the same aim the Preview toggle and
    /// GIF/Fps use, with the per-sprite path an editor needs and none of the board's flow
    /// (Details, Uses, swatch).</summary>
    static private void RefreshConsole(AnimEntry e)
    {
        // Nothing to fill until the console widgets exist.
        if (_lbConsole == null) return;
        bool has = ConsoleTarget(e,
            out var clip, out var coll, out int spriteId, out var def, out string matName);
        // The preview's edit button follows whether a target resolves, and SetActive is only
        // called when that state actually flips.
        if (_pvEdit != null && _pvEdit.gameObject.activeSelf != has)
            _pvEdit.gameObject.SetActive(has);
        // With no resolvable sprite the whole console hides, and none of the cached keys below
        // change.
        if (!has)
        {
            _lbConsole.SetActive(false);
            return;
        }
        if (!_lbConsole.activeSelf) _lbConsole.SetActive(true);
        // The spot this sprite sits at, and the index the original-file lookups walk: cached
        // per atlas while the path is looked up, not per sprite. Frames turn over in a
        // dozen-sprite set, so the key names the set's sprite and the clip (miss-and-reload).
        // The index version is part of the key: an animation extract in this session grew it
        // with the new file already cached, so the old cache names paths that do not exist.
        string key = coll.GetInstanceID() + "/" + spriteId + "/" +
            (clip != null ? RuntimeHelpers.GetHashCode(clip) : 0) +
            "/" + SpriteLoader.FileIndexVersion;
        // Everything in this block runs once per key change, not per frame, because the lookups it
        // makes walk files and indexes.
        if (key != _cnKey)
        {
            _cnKey = key;
            // Reuse is per atlas: another atlas's collection reuses its own sprites, and its
            // own clips' frames look nothing like this sprite's (across atlases for music,
            // crawler, silk_spear).
            string reuseKey = coll.GetInstanceID() + "/" + spriteId;
            // Reuse counts depend only on atlas and sprite, so switching to another clip that
            // shows the same sprite keeps the computed counts.
            if (_reuseCacheKey != reuseKey)
            {
                _reuseCacheKey = reuseKey;
                RecomputeReuse(e, coll, spriteId);
            }
            // Nulling the anchor key forces RefreshAnchorCache to reread instead of returning
            // early on a matching key.
            _anchorCacheKey = null;   // explicit Refresh re-reads the pack index
            // The order matters: RefreshIdentity reads the reuse counts set by RecomputeReuse, and
            // RefreshThisSprite reads `_anchorPackSource`, `_anchorReplExists` and
            // `_anchorCurrent` set here.
            RefreshAnchorCache(coll, matName, def);
            RefreshIdentity(e, clip, coll, spriteId, def, matName);
            RefreshThisSprite(clip, coll, spriteId, def, matName);
            // The named workspace checkout (Sprites/<Rig>/<Clip>/): its state is
            // read from the filesystem, so a reuse change picks up right away.
            if (!ReferenceEquals(clip, _wcClip))
            {
                // A different clip drops the previous clip's notes and zeroes the timer, so its
                // workspace facts are read further down in this same call.
                _wcClip = clip;
                _wcReadyNote = null;
                _wcGifNote = null;
                _cnWsAt = 0f;
            }
        }
        // Reads use unscaled time, so pausing or slowing the game does not stall them; at most one
        // read happens per three seconds.
        if (clip != null && Time.unscaledTime >= _cnWsAt)
        {
            // One open's worth of workspace reads, then the minute (Game.md): frame reads
            // can be hundreds, and a dropped-and-re-added frame has to come right on its own.
            _cnWsAt = Time.unscaledTime + 3f;
            _wcFacts = AnimCanvasCompile.ReadWorkspace(clip);
        }
        // These run on every call, outside the key check, so changes such as a batch starting or
        // stopping reach the buttons without a key change.
        RefreshWholeClip(clip);
        RefreshBatch();
    }

    static private void RefreshIdentity(AnimEntry e,
        tk2dSpriteAnimationClip clip, tk2dSpriteCollectionData coll, int spriteId,
        tk2dSpriteDefinition def, string matName)
    {
        // The sprite counts as reused only when more than one frame shows it; the reuse button and
        // its note are mutually exclusive.
        bool reused = _reuseFrameCount > 1;
        _cnReuse.gameObject.SetActive(reused);
        _cnReuseNote.gameObject.SetActive(!reused);
        if (reused)
        {
            int inClip = 0;
            // This clip's own share is the length of its list in `_reuseSources`, matched by
            // reference. For example, 5 reused frames over 2 clips with 3 of them here reads
            // "Reused frames ×5 · 2 clips (3 in this clip)".
            foreach (var (c, l) in _reuseSources)
                if (ReferenceEquals(c, clip)) { inClip = l.Count; break; }
            _cnReuse.SetLabel($"{Loc.T("Reused frames")} ×{_reuseFrameCount} · " +
                string.Format(Loc.T("{0} clips@anim", "{0} clips"), _reuseClipCount) +
                (inClip > 1 ? " " + string.Format(Loc.T("({0} in this clip)"), inClip) : ""));
        }

        // The rig is the primary line: width = what one find label fits.
        float cnWidth = _cnObject.rectTransform.rect.width;
        // FitOrSet gets the label's current laid-out width, so the fit follows the card's size.
        FitOrSet(_cnObject, e.Name, cnWidth);

        // Always shown when selected: the rate is the point of a frame-by-frame clip, and
        // especially of the set-fps fix that changes it. A second (muted) rate appears only
        // when the live animator actually runs a different clip than this one.
        string pace = "";
        // A null clip or a non-positive rate leaves the fps label empty.
        if (clip != null && clip.fps > 0f)
        {
            pace = string.Format(Loc.T("{0} fps"), clip.fps.ToString("F0"));
            var live = e.Live;
            // The live rate is appended only when the animator is playing this very clip object
            // and its rate differs by more than 0.05. At 12 fps against a live 15 the label reads
            // "12 fps → 15 live"; 12 against 12.03 adds nothing.
            if (live != null && ReferenceEquals(live.CurrentClip, clip) &&
                live.ClipFps > 0f && Mathf.Abs(live.ClipFps - clip.fps) > 0.05f)
                pace += $"<color=#8F8F97><size={FontSize(13)}>" +
                        string.Format(Loc.T(" → {0} live"), live.ClipFps.ToString("F0")) + "</size></color>";
        }
        _cnFps.text = pace;
        // The visible path runs collection › atlas › sprite name, then the id in a lighter colour.
        _cnPath.text = $"{coll.name} <color=#414147>›</color> {matName} <color=#414147>›</color> " +
                       $"{def.name} <color=#B9B8C2>#{spriteId}</color>";
        // The tooltip adds the rig and clip in front of that path, using the entry's clip name
        // when no clip object resolved.
        KitTip.Set(_cnCard,
            $"{e.Name} › {clip?.name ?? e.ClipName} › {coll.name} › {matName} › {def.name} #{spriteId}");
    }

    static private void RefreshThisSprite(tk2dSpriteAnimationClip clip,
        tk2dSpriteCollectionData coll, int spriteId, tk2dSpriteDefinition def, string matName)
    {
        // Sprites/<atlas>/ carries vanilla spritesheets as well (Sprites/Trobbio/HornetSleep*.png,
        // music, silk_spear), so the console reaches the same art by its usual name.
        KitTip.Set(_cnFolder.gameObject, string.Format(Loc.T("Sprites/{0}/ in your file browser"), coll.name));

        // The file that actually supplies this sprite's spot, which by default is the
        // sprite's own but can be another name's (end_spike's art is inside "end_spike_3");
        // a retarget that already wrote a replacement file shows that one instead.
        string shown = SpriteLoader.WorkspaceFileShown(coll, spriteId);
        // The shown file's base name, with any anchor tag stripped by ParseAnchorTag, is compared
        // to the sprite's name without regard to case. A shown "end_spike_3.png" for sprite
        // "end_spike" counts as differing.
        bool differs = shown != null && !string.Equals(
            IOUtil.ParseAnchorTag(Path.GetFileNameWithoutExtension(shown)).Item1,
            def.name, StringComparison.OrdinalIgnoreCase);
        // The sprite's own workspace file is only searched for when WorkspaceFileShown returned
        // nothing.
        bool shownIsFile = shown != null ||
            SpriteLoader.FindWorkspaceSpriteFile(coll, def) != null;

        // "Edit" only says there is a file: the hover also names the file, so where the
        // picture will come from is known before the click (Kit states each control's consequence).
        string tip = differs
            ? string.Format(Loc.T("Opens {0}, the file that draws for this spot, in {1}"), Path.GetFileName(shown), EditorName())
            : shownIsFile
                ? string.Format(Loc.T("Opens your file in {0}"), EditorName())
                : string.Format(Loc.T("Writes the vanilla sprite to Sprites/{0}/, then opens it in {1}"), coll.name, EditorName());
        // The console's and the preview's edit buttons get the same label, style and tip; the
        // preview button can be null, and is then skipped.
        foreach (var b in new[] { _cnEdit, _pvEdit })
        {
            if (b == null) continue;
            b.SetLabel(shownIsFile ? Loc.T("Edit (opens your file)") : Loc.T("Edit (new from vanilla)"));
            Style(b, shownIsFile ? KitVariant.Positive : KitVariant.Accent, b.FixedHeight);
            KitTip.Set(b.gameObject, tip);
        }

        // Detach needs Appliqué enabled, a clip to detach into, and no batch running.
        bool appliqueOn = Plugin.Config.EnableApplique;
        _cnDetach.Interactable = appliqueOn && clip != null && !AnimCanvasBatch.IsRunning;
        KitTip.Set(_cnDetach.gameObject,
            !appliqueOn ? Loc.T("Appliqué is off: turn it on in Settings › Rendering.") :
            clip != null ? string.Format(Loc.T("Appliqué: only {0} changes. The sprite lands in Sprites/{1}/Clips/{0}/"), clip.name, coll.name) : null);

        // Replacements only: vanilla-sized sprites always composite into place, so an anchor
        // on them changes nothing and is not offered as if it did. A pack-supplied
        // replacement file (found from the cache, not the filesystem) is shown as such
        // instead of inviting a rename that has nothing of yours behind it.
        bool packReplaced = _anchorPackSource != null;
        // Only the user's own replacement file can be anchored; a pack-supplied one disables the
        // picker even when a replacement exists.
        bool anchorable = !packReplaced && _anchorReplExists;
        _cnAnchors.Interactable = anchorable;
        // Index -1 clears the selection; IndexOf also yields -1 when the current tag is not among
        // AnchorTags.
        _cnAnchors.Select(anchorable ? Array.IndexOf(AnchorTags, _anchorCurrent) : -1);
        _cnAnchorLabel.color = anchorable ? GUIHelper.ColMuted : GUIHelper.ColFaint;
        _cnAnchorHint.text = packReplaced
            ? string.Format(Loc.T("Supplied by pack: {0}"), _anchorPackSource)
            : _anchorReplExists
                ? Loc.T("Anchor affects enlarged replacements only.")
                : Loc.T("No replacement file yet: Edit creates one, then it can be anchored.");

        // The result line from a previous action is hidden whenever these labels are rebuilt.
        _cnSpriteStatus.gameObject.SetActive(false);
        RefreshSpot(coll, spriteId, def);
    }

    /// <summary>The spot note on its own: a wildcard or renumber of a shared sprite edits
    /// every sprite at the spot at once (Plans/asset-browser.md).</summary>
    static private void RefreshSpot(tk2dSpriteCollectionData coll, int spriteId, tk2dSpriteDefinition def)
    {
        // With no other sprites at this atlas spot, the note hides and nothing else is computed.
        var mates = SpriteLoader.SpotMates(coll, spriteId);
        _cnSpot.gameObject.SetActive(mates.Count > 0);
        if (mates.Count == 0) return;
        var names = new StringBuilder();
        // At most three names are listed: five mates read "a, b, c and 2 more".
        for (int i = 0; i < mates.Count && i < 3; i++)
            names.Append(i > 0 ? ", " : "").Append(mates[i].Item1);
        string who = mates.Count > 3
            ? string.Format(Loc.T("{0} and {1} more"), names, mates.Count - 3)
            : names.ToString();
        string line = string.Format(Loc.T("Shares its spot on the atlas with {0}: one image draws for all of them."), who);
        // Whose file supplies this spot, precomputed: SpotFiles is a keyed lookup, and this
        // runs per sprite.
        var shownFile = SpriteLoader.ShownFile(coll, spriteId);
        // otherFile is true only when some file draws for the spot and it belongs to a differently
        // named sprite.
        bool otherFile = shownFile.File != null && !string.Equals(shownFile.Sprite, def.name, StringComparison.OrdinalIgnoreCase);
        bool shadowed = false;     // Another sprite's file covers this one's spot; this file's shows once that one is cleaned or uninstalled.
        // Shadowed means this sprite also has a file among the spot's files, but the other
        // sprite's file is the one drawn.
        if (otherFile)
            foreach (var mate in SpriteLoader.SpotFiles(coll, spriteId))
                if (string.Equals(mate.Sprite, def.name, StringComparison.OrdinalIgnoreCase)) { shadowed = true; break; }
        if (shadowed)
            line += " " + string.Format(Loc.T("The file of {0} does not show: {1} draws later."), def.name, Path.GetFileName(shownFile.File));
        else if (otherFile)
            line += " " + string.Format(Loc.T("{0} is the file that draws."), Path.GetFileName(shownFile.File));
        _cnSpot.text = line;
        // Only the shadowed case gets the warning colour, since the user's file is then silently
        // ignored.
        _cnSpot.color = shadowed ? GUIHelper.ColWarn : GUIHelper.ColFaint;
    }

    /// <summary>One line for a result of this path, or hidden again for null.</summary>
    static private void SpriteStatus(string s)
    {
        // Null or empty text both clear and hide the line.
        _cnSpriteStatus.text = s ?? "";
        _cnSpriteStatus.gameObject.SetActive(!string.IsNullOrEmpty(s));
    }

    static private void OpenSpriteFolder()
    {
        // Does nothing when no entry is selected or its sprite does not resolve.
        var e = SelectedEntry();
        if (e == null || !ConsoleTarget(e, out _,
            out var coll, out int spriteId, out _, out string matName)) return;
        string file = SpriteLoader.WorkspaceFileShown(coll, spriteId);
        // The sprite's own file when it has one, named the same way drop-in works:
        // RevealPath selects it, opening a .png would hand it to the image viewer.
        // OpenDeepestExisting is the same fallback as the column's folder button: the
        // deepest folder that exists, so the file browser says nothing even with no pack
        // or edits present.
        if (file != null && File.Exists(file)) IOUtil.RevealPath(file);
        else IOUtil.OpenDeepestExisting(Path.Combine(SpriteLoader.LoadPath, coll.name, matName));
    }

    /// <summary>The edit button; returns what OpenSpriteForEdit reports.</summary>
    static private bool EditHere()
    {
        var e = SelectedEntry();
        if (e == null || !ConsoleTarget(e, out _,
            out var coll, out _, out var def, out _)) return false;
        // Clearing the key right after makes the next refresh reread the file the edit may have
        // created.
        bool asked = OpenSpriteForEdit(coll, def);
        _cnKey = null;        // The reuse class and its caches watch this sprite's file.
        return asked;
    }

    static private void DetachHere()
    {
        var e = SelectedEntry();
        // Detaching writes per clip, so a sprite resolved without a clip is left alone.
        if (e == null || !ConsoleTarget(e, out var clip,
            out var coll, out _, out var def, out string matName) || clip == null) return;
        var result = DetachForClip(coll, def, matName, clip);
        _cnKey = null;            // Its Clips/ file is a new worklist item.
        // The library is refreshed before the status is set, so the result text is shown on the
        // refreshed view.
        RefreshLibrary();
        SpriteStatus(result);
    }

    /// <summary>The anchor picker: renames the sprite's Sprites/<Atlas>/ file to carry
    /// the anchor tag. One sprite at a time; a pack has no folder API for this
    /// (Plans/asset-browser.md).</summary>
    static private void SetAnchorHere(int i)
    {
        // `i` must be a valid index into AnchorTags, as the picker's items are built from it.
        string result = SetAnchorByRename(AnchorTags[i]);
        _cnKey = null;
        RefreshLibrary();
        SpriteStatus(result);
    }

    /// <summary>Distinct sprites and total frames across a clip: frames turn over within
    /// one spritesheet's handful of sprites, so the frame count alone overstates the work
    /// a held set saves.</summary>
    static private int DistinctSprites(tk2dSpriteAnimationClip clip, out int frames)
    {
        frames = 0;
        // Keys pair the collection's instance id with the sprite id, so the same id in two
        // collections counts as two sprites.
        var set = new HashSet<(int coll, int id)>();
        // A null clip or frame list returns 0 with frames left at 0.
        if (clip == null || clip.frames == null) return 0;
        foreach (var f in clip.frames)
        {
            // Frames with no collection count toward neither total. For example, frames using ids
            // 3, 4, 3, 4, 5 in one collection give frames = 5 and a return of 3.
            if (f.spriteCollection == null) continue;
            frames++;
            set.Add((f.spriteCollection.GetInstanceID(), f.spriteId));
        }
        return set.Count;
    }

    static private string FirstAtlas(tk2dSpriteAnimationClip clip)
    {
        // Returns empty when no frame resolves to a sprite with a material; the first frame that
        // does decides the atlas.
        if (clip == null || clip.frames == null) return "";
        foreach (var f in clip.frames)
        {
            var coll = f.spriteCollection;
            if (coll == null || coll.spriteDefinitions == null) continue;
            if (f.spriteId < 0 || f.spriteId >= coll.spriteDefinitions.Length) continue;
            var def = coll.spriteDefinitions[f.spriteId];
            var mat = def.materialInst != null ? def.materialInst : def.material;
            // The material instance is named "<atlas> (Instance)": the atlas name is what
            // the folder asks for.
            if (mat != null) return mat.name.Split(' ')[0];
        }
        return "";
    }

    /// <summary>
    /// Minute precision with a 24-hour clock, such as "2024-01-31 14:05".
    /// </summary>
    static private string When(DateTime t) => t.ToString("yyyy-MM-dd HH:mm");

    /// <summary>The three workspace steps, run on every sprite the clip uses at once.</summary>
    static private void RefreshWholeClip(tk2dSpriteAnimationClip clip)
    {
        bool busy = AnimCanvasBatch.IsRunning;
        bool rotateOk = TexUtil.RotateDrawAvailable;
        var facts = _wcFacts;
        // The workspace counts as present only with a clip, facts already read, and facts saying
        // the folder is on disk.
        bool wsOn = clip != null && facts != null && facts.OnDisk;

        int sprites = DistinctSprites(clip, out int frames);
        string ws = clip != null ? AnimCanvasAuthoring.WipDirFor(clip) : null;
        // The rig is the name of the workspace folder's parent: a workspace at Sprites/RigA/ClipB
        // gives "RigA".
        string rig = ws != null ? Path.GetFileName(Path.GetDirectoryName(ws)) : "";
        // The name after Sprites/ is state too: rig buckets are never pruned, so a clip
        // removed from its rig leaves a bucket whose Select opens the Sprites/ root.
        FitOrSet(_wcWsName,
            ws != null ? rig + "/" + Path.GetFileName(ws) : "—",
            _wcWsName.rectTransform.rect.width);
        KitTip.Set(_wcWsName.gameObject, ws != null
                ? string.Format(Loc.T("Sprites/{0}/{1}/ · same-named clips on other rigs have their own"), rig, Path.GetFileName(ws))
                : null);
        _wcWsState.text = wsOn ? Loc.T("on disk") : Loc.T("not extracted");
        _wcWsState.color = wsOn ? GUIHelper.ColConfirmText : GUIHelper.ColFaint;
        _wcOpen.gameObject.SetActive(wsOn);
        if (wsOn) KitTip.Set(_wcOpen.gameObject, string.Format(Loc.T("Sprites/{0}/{1}/ in your file browser"), rig, Path.GetFileName(ws)));
        // The workspace's facts under the row. The canvas size and room come from the
        // workspace itself: they are what a frame actually names, not what Loading › would
        // say today.
        _wcDetail.gameObject.SetActive(wsOn);
        if (wsOn)
        {
            // A From of "rendered" carries the warning that pack art is included; "vanilla" says
            // so; any other value gives a plain date.
            string det = facts.From == "rendered"
                ? string.Format(Loc.T("Extracted {0} as rendered"), When(facts.When)) + " <color=#FFBF33>" + Loc.T("(includes active packs' art)") + "</color>"
                : facts.From == "vanilla"
                    ? string.Format(Loc.T("Extracted {0} from vanilla"), When(facts.When))
                    : string.Format(Loc.T("Extracted {0}"), When(facts.When));
            // Each fact is appended only when known: counts above zero, a non-null shelf, a
            // positive width, and a room of at least 0.
            if (facts.Canvases > 0)
                det += " · " + string.Format(Loc.T("{0} of {1} canvases edited"), facts.Edited, facts.Canvases);
            if (facts.NewFrames > 0)
                det += " · <color=#FFBF33>" + string.Format(Loc.T("{0} new frames: Compile takes them as the canvases"), facts.NewFrames) + "</color>";
            if (facts.Shelf != null)
                det += " · " + string.Format(Loc.T("the earlier canvases are in {0}/"), facts.Shelf);
            if (facts.CanvasW > 0) det += " · " + string.Format(Loc.T("canvas {0} × {1} px"), facts.CanvasW, facts.CanvasH);
            if (facts.Room >= 0) det += " · " + string.Format(Loc.T("room {0}"), RoomText(facts.Room));
            if (facts.Mirrored) det += " · " + Loc.T("mirrored");
            _wcDetail.text = det;
        }

        // Step 1 is the unlock step: it reads as active until the workspace exists, then
        // fades so the view shows that there is something to do now (FormsHere's pattern).
        _wcBadge1.color = wsOn ? GUIHelper.ColBorderHi : GUIHelper.ColText;
        // With a workspace the label gains an ellipsis, since the click then opens the
        // keep-or-start-over dialog instead of extracting.
        _wcStep1.SetLabel(wsOn ? Loc.T("Open canvas…") : Loc.T("Open canvas"));
        Style(_wcStep1, wsOn ? KitVariant.Neutral : KitVariant.Primary,
            wsOn ?           32f :            ThumbSlot);
        // Extracting needs a clip, no batch running, and the Rotate shader.
        _wcStep1.Interactable = clip != null && !busy && rotateOk;
        KitTip.Set(_wcStep1.gameObject, wsOn
                ? Loc.T("This clip has a workspace: asks whether to keep it or start over")
                : string.Format(Loc.T("Extracts a vanilla canvas for each of its {0} sprites, then opens the folder"), sprites));
        // The note row stays visible while there is no workspace, or whenever rotation is
        // unavailable, so the missing shader is always explained.
        _wcStep1NoteRow.SetActive(!wsOn || !rotateOk);
        // Without a workspace the corner offers the as-rendered extract; once one exists,
        // Step 1's dialog offers it as a start-over option instead.
        _wcAsRendered.gameObject.SetActive(!wsOn && rotateOk);
        _wcAsRendered.Interactable = clip != null && !busy;
        _wcStep1Note.color = rotateOk ? GUIHelper.ColMuted : GUIHelper.ColWarn;
        _wcStep1Note.text = !rotateOk
            ? Loc.T("Needs the Rotate shader from stitchwork.assetbundle, which did not load this session.")
            : string.Format(Loc.T("A vanilla canvas per sprite, {0} in all, then the folder opens."), sprites);

        // The Appliqué compile needs the switch on; with a workspace and the switch off,
        // the note under the row says so.
        bool appOn = Plugin.Config.EnableApplique;
        // The buttons fade as the badge states do: a workspace reads as something to do,
        // none as a clip with nothing to do it with (FormsHere's pattern).
        _wcBadge2.color = wsOn ? GUIHelper.ColText : GUIHelper.ColBorderHi;
        Style(_wcCompile, wsOn ? KitVariant.Primary : KitVariant.Neutral,
            wsOn ? ThumbSlot : 28f);
        // Both compiles need a workspace and an idle batch; the Appliqué one also needs the
        // setting on.
        _wcCompile.Interactable = wsOn && !busy;
        _wcCompileAppl.Interactable = wsOn && appOn && !busy;
        KitTip.Set(_wcCompileAppl.gameObject, appOn && clip != null
            ? string.Format(Loc.T("Appliqué: only {0} changes. Its frames land in Sprites/{1}/Clips/{0}/. Rotated atlas sprites draw upright here: check them in game."), clip.name, rig)
            : Loc.T("Appliqué is off: turn it on in Settings › Rendering."));
        // The note left by the last CompileHere for this exact clip object; other clips keep their
        // own.
        string note = clip != null && _compileNotes.TryGetValue(clip, out var n) ? n : null;
        _wcResult.gameObject.SetActive(note != null);
        _wcResult.text = note ?? "";
        // Without a workspace there is nothing to compile, so the note stays hidden.
        _wcApplOff.gameObject.SetActive(wsOn && !appOn);

        // Picks the singular or plural text by the number of distinct sprites.
        _wcReady.SetLabel(string.Format(sprites == 1 ? Loc.T("Ready {0} sprite for edit") : Loc.T("Ready {0} sprites for edit"), sprites));
        _wcReady.Interactable = clip != null && !busy;
        // Which atlas folder it writes to, named from the sprites themselves: the folder
        // is vanilla's HUD_noflash…, and spriteCollection.name is Sprite-HUD.
        _wcReadyHint.text = _wcReadyNote ?? string.Format(Loc.T("Copies each sprite's vanilla PNG to Sprites/{0}/{1}/, keeps the ones you already have, and opens the folder."), rig, FirstAtlas(clip)) +
            (frames != sprites ? " " + string.Format(Loc.T("{0} frames share {1} sprites: a held frame reuses its file."), frames, sprites) : "");

        // The render-honest delivery format (Plans/asset-browser.md). Needs the same
        // rotate support as extract: the captures ARE rotated draws.
        _wcGif.Interactable = clip != null && rotateOk;
        KitTip.Set(_wcGif.gameObject, rotateOk
            ? Loc.T("An animated GIF of this clip as it renders now, at the preview rate")
            : Loc.T("Needs the Rotate shader from stitchwork.assetbundle, which did not load this session."));
        // The result row appears once a GIF note exists; a failure turns the path red and hides
        // its folder button.
        _wcGifRow.SetActive(_wcGifNote != null);
        if (_wcGifNote != null)
        {
            _wcGifPath.color = !_wcGifFailed ? GUIHelper.ColFaint : GUIHelper.ColDangerText;
            FitOrSet(_wcGifPath, _wcGifNote, _wcGifPath.rectTransform.rect.width);
            _wcGifFolder.gameObject.SetActive(!_wcGifFailed);
        }
    }

    // Step 1's extract, also reached from the corner (no workspace yet) and from the
    // dialog's start-over options.
    static private void ExtractAndOpen(bool asRendered)
    {
        // Acts on the clip last seen by RefreshConsole, not on a freshly resolved selection, and
        // does nothing while a batch runs.
        var clip = _wcClip;
        if (clip == null || AnimCanvasBatch.IsRunning) return;
        AnimCanvasAuthoring.ExtractClip(clip, Plugin.Config.CanvasRoom, 0, asRendered, Plugin.Config.CanvasMirror);
        string ws = AnimCanvasAuthoring.WipDirFor(clip);
        // The folder opens only if the extract actually left one on disk.
        if (ws != null && Directory.Exists(ws)) IOUtil.OpenPath(ws);
        // Zeroing the timer makes the next refresh reread the workspace at once, instead of
        // showing "not extracted" for up to three seconds.
        _cnWsAt = 0f;
        RefreshLibrary();
    }

    static private void Step1()
    {
        var clip = _wcClip;
        if (clip == null) return;
        // With no workspace yet, the extract runs straight away, without the dialog.
        if (_wcFacts == null || !_wcFacts.OnDisk) { ExtractAndOpen(false); return; }
        // The existing workspace is real work: the order explains itself and says what an
        // extract would find, instead of overwriting or silently opening the old one. A
        // fresh extract's room and mirror apply to new canvases only, so the dialog shows
        // the workspace's room next to a fresh extract's; canvases already edited keep
        // theirs either way.
        var facts = _wcFacts;
        string wip = AnimCanvasAuthoring.WipDirFor(clip);
        // The folder names are rebuilt the same way as the row label: parent (rig), then clip.
        var dirs = $"Sprites/{Path.GetFileName(Path.GetDirectoryName(wip))}/{Path.GetFileName(wip)}/";
        string src = facts.From == "rendered" ? Loc.T("as rendered") : Loc.T("from vanilla");
        // The text pieces are joined with spaces; the mirror sentence appears only when the
        // workspace's mirror setting differs from the current one.
        string info = string.Format(Loc.T("{0}, extracted {1} {2}."), dirs, When(facts.When), src) + " " +
            (facts.Edited > 0 ? string.Format(Loc.T("{0} of its {1} canvases are edited."), facts.Edited, facts.Canvases) : Loc.T("None of its canvases are edited yet.")) + " " +
            (facts.Room >= 0 ? string.Format(Loc.T("Canvas room: {0} in this workspace, {1} for a fresh extract."), RoomText(facts.Room), RoomText(Plugin.Config.CanvasRoom)) : string.Format(Loc.T("Canvas room for a fresh extract: {0}."), RoomText(Plugin.Config.CanvasRoom))) +
            (facts.Mirrored == Plugin.Config.CanvasMirror ? "" :
                " " + (facts.Mirrored ? Loc.T("This workspace is mirrored; a fresh extract is not.") : Loc.T("A fresh extract is mirrored; this workspace is not.")));
        // Keeping the workspace is always offered and writes nothing.
        var options = new List<KitDialog.Option>
        {
            new KitDialog.Option { Title = Loc.T("Keep working"), Detail = Loc.T("Opens the workspace folder. Nothing is written."), Run = () => IOUtil.OpenDeepestExisting(wip) },
        };
        // Both start-over options extract, so they are only offered when the Rotate shader loaded.
        if (TexUtil.RotateDrawAvailable)
        {
            options.Add(new KitDialog.Option { Title = Loc.T("Start over from vanilla"),
                Detail = facts.Edited > 0
                    ? string.Format(Loc.T("Your {0} canvases move to _replaced-[date]/ inside the workspace first. Then fresh vanilla canvases are extracted."), facts.Canvases)
                    : Loc.T("Nothing is lost: no canvas is edited. Then fresh vanilla canvases are extracted."),
                Run = () => ExtractAndOpen(false) });
            options.Add(new KitDialog.Option { Title = Loc.T("Start over as rendered"),
                Detail = Loc.T("The same, starting from what the game draws now: your files") + " <color=#FFBF33>" + Loc.T("and every active pack's art") + "</color>.",
                Run = () => ExtractAndOpen(true) });
        }
        // "Keep working" is passed as the dialog's last argument, alongside the options.
        KitDialog.Show(string.Format(Loc.T("{0} already has a workspace"), clip.name), info, options.ToArray(),
            Loc.T("Keep working"));
    }

    /// <summary>One compile run over the whole clip, everything it did on the card.
    /// forClipOnly compiles into the clip's Clips/ folder instead (Plans/animation-control.md).</summary>
    static private void CompileHere(bool forClipOnly)
    {
        var clip = _wcClip;
        if (clip == null || AnimCanvasBatch.IsRunning) return;
        // Compiles synchronously, then reports the outcomes in a toast and in the card's note.
        var outcomes = AnimCanvasCompile.CompileClip(clip, forClipOnly);
        ReloadToast.ShowCompileResult(clip.name, outcomes);
        // IntakeNote reads the intake recorded by the compile just above, so it must come after
        // CompileClip. The shared-sprite part is left out for a clip-only compile.
        _compileNotes[clip] = IntakeNote() + CompileNote(outcomes, forClipOnly) + (forClipOnly ? "" : SharedNote(clip, outcomes));
        _cnWsAt = 0f;
        // Both reset so the next refresh rereads the workspace and rebuilds the sprite labels from
        // the newly written files.
        _cnKey = null;
        RefreshLibrary();
    }

    /// <summary>The last intake's account for the compile note: its own note when it left
    /// one, else how many new frames it took and from where; empty when it took none.</summary>
    static private string IntakeNote()
    {
        var r = AnimCanvasCompile.LastIntake;
        // Every non-empty return ends with a space, so the compile note can be appended directly.
        if (r.Note != null) return r.Note + " ";
        if (r.Taken == 0) return "";      // No workspace folder at all: silence says so.
        // An empty location falls back to a generic phrase; otherwise a slash is added, as in
        // "frames/".
        string where = string.IsNullOrEmpty(r.Where) ? Loc.T("the workspace folder") : r.Where + "/";
        string s = string.Format(Loc.T("Took {0} new frames from {1}, in the order of their numbers."), r.Taken, where);
        if (r.Shelf != null) s += " " + string.Format(Loc.T("The canvases they replaced are in {0}/."), r.Shelf);
        return s + " ";
    }

    /// <summary>A canvas room as the room lever shows it: a share of the art's size, two decimals.</summary>
    static private string RoomText(float room) => room.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The compile's own account for the card: written, unchanged and skipped frames,
    /// where they went, and the first reason a frame was skipped.</summary>
    static private string CompileNote(List<AnimCanvasCompile.FrameOutcome> outcomes, bool forClipOnly)
    {
        if (outcomes == null || outcomes.Count == 0)
            return Loc.T("Not compiled: no workspace or sidecar for this clip. The log has the details.");
        if (AnimCanvasCompile.IsRefused(outcomes))
            return string.Format(Loc.T("Not compiled: {0}"), outcomes[0].Detail);
        int written = 0, unchanged = 0, skipped = 0;
        string why = null;
        foreach (var o in outcomes)
        {
            if (o.Kind == "inbounds" || o.Kind == "spill") written++;
            else if (o.Kind == "unchanged") unchanged++;
            else { skipped++; why ??= o.Detail; }
        }
        string s = string.Format(Loc.T("{0} written · {1} unchanged · {2} skipped"), written, unchanged, skipped) + " " +
            (forClipOnly ? string.Format(Loc.T("into Clips/{0}/."), _wcClip.name) : Loc.T("into the shared sprites."));
        return why != null ? s + " " + why : s;
    }

    /// <summary>A shared compile changes every clip that draws the written sprites: the other
    /// listed clips that do, named, or empty when none does.</summary>
    static private string SharedNote(tk2dSpriteAnimationClip clip, List<AnimCanvasCompile.FrameOutcome> outcomes)
    {
        var written = new HashSet<(string, string)>();
        foreach (var o in outcomes ?? new List<AnimCanvasCompile.FrameOutcome>())
            if (o.Kind == "inbounds" || o.Kind == "spill") written.Add((o.Collection, o.Sprite));
        var others = new List<string>();
        foreach (var other in _listedClips ?? new List<tk2dSpriteAnimationClip>())
        {
            if (other == clip || other?.frames == null) continue;
            foreach (var f in other.frames)
            {
                var coll = f.spriteCollection;
                if (coll?.spriteDefinitions == null || f.spriteId < 0 || f.spriteId >= coll.spriteDefinitions.Length) continue;
                if (!written.Contains((coll.name, coll.spriteDefinitions[f.spriteId].name))) continue;
                others.Add(other.name);
                break;
            }
        }
        return others.Count == 0 ? "" : " " + string.Format(Loc.T("The same sprites also draw {0}."), string.Join(", ", others));
    }

    /// <summary>Frame by frame: copies the clip's sprites into their atlas folders and says how many.</summary>
    static private void ReadyHere()
    {
        var clip = _wcClip;
        if (clip == null || AnimCanvasBatch.IsRunning) return;
        var r = ReadyAllForEdit(clip);
        _wcReadyNote = string.Format(Loc.T("{0} sprites ready, {1} of them already there, in {2} folders."),
            r.Sprites, r.Existed, r.Folders?.Count ?? 0);
        _cnKey = null;
        RefreshLibrary();
    }

    /// <summary>Exports the clip's showcase GIF; the card shows its path, or why it failed.</summary>
    static private void GifHere()
    {
        var clip = _wcClip;
        if (clip == null) return;
        string path = ExportGif(clip, out string error);
        _wcGifFailed = path == null;
        _wcGifNote = path ?? error;
        RefreshLibrary();
    }

    /// <summary>Batch extract over the listed clips; those with a workspace are kept.</summary>
    static private void BatchExtract(bool asRendered)
    {
        if (AnimCanvasBatch.IsRunning) return;
        AnimCanvasBatch.ExtractAll(_listedClips, asRendered);
        _btWs = null;
        RefreshLibrary();
    }

    /// <summary>Batch compile over the listed clips that have a workspace.</summary>
    static private void BatchCompile()
    {
        if (AnimCanvasBatch.IsRunning) return;
        AnimCanvasBatch.CompileAll(AnimCanvasBatch.WithWorkspace(_listedClips));
        _btWs = null;
        RefreshLibrary();
    }
}
