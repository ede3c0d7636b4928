using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Stitchwork.GUI;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using tk2dRuntime.TileMap;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;

namespace Stitchwork.Handlers;

public static partial class AnimationController
{
    static void RefreshObjectStage()
    {
        _lbObjectRows.Clear();
        // The hero's animator comes first, then the rest in order of arrival. Entries with no clip
        // name are left out.
        foreach (var e in _entries.Values.OrderBy(x => x.Name == HeroName ? 0 : 1).ThenBy(x => x.Seq))
            if (e.ClipName != null) _lbObjectRows.Add(e);
        _lbHint.SetActive(SelectedAnimator == null);
        _lbObjectsEmpty.gameObject.SetActive(_lbObjectRows.Count == 0);
        _lbObjects.gameObject.SetActive(_lbObjectRows.Count > 0);
        // The list is laid out again only when the names or their order change. Otherwise the
        // existing rows are re-bound in place.
        var sig = string.Join("|", _lbObjectRows.Select(x => x.Name));
        if (sig != _lbObjectsSig)
        {
            _lbObjectsSig = sig;
            // Heights set, not counts — a virtualised list knows its row only once a row is laid
            // out, and the panel needs those out before it is, to size the scrollbar and to keep
            // its own ruler straight.
            var kinds = new List<int>(_lbObjectRows.Count);
            var heights = new List<float>(_lbObjectRows.Count);
            for (var i = 0; i < _lbObjectRows.Count; i++)
            {
                kinds.Add(0);
                heights.Add(FabricUI.S(ObjectRowH));
            }

            _lbObjects.SetItems(kinds, heights);
        }
        else _lbObjects.Rebind();
    }

    // ─── Animator list ──────

    /// <summary>The two-line row for an animator, built once and re-bound as the list scrolls.</summary>
    static RectTransform MakeObjectRow(int kind, Transform parent)
    {
        var root = FabricUI.CreateHorizontalGroup(parent, "Object", 8f,
            new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(7f), FabricUI.SI(7f)));
        KitParts.SelectableRow(root);

        // The thumbnail: a plate and the sprite picture on top of it.
        var thumb = new GameObject("Thumb", typeof(RectTransform));
        thumb.transform.SetParent(root.transform, false);
        var slot = ThumbSlot;
        FabricUI.AddLayout(thumb, FabricUI.S(slot), FabricUI.S(slot), FabricUI.S(slot), FabricUI.S(slot),
            -1f, -1f, false);
        var plate = thumb.AddComponent<Image>();
        plate.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(8f));
        plate.type = Image.Type.Sliced;
        plate.color = GUIHelper.ColSurface2;
        plate.raycastTarget = false;
        FabricUI.AddBorder(thumb, GUIHelper.ColBorder, 3, 1);
        var picture = new GameObject("Picture", typeof(RectTransform));
        picture.transform.SetParent(thumb.transform, false);
        (picture.AddComponent<RawImage>()).raycastTarget = false;

        var textCol = FabricUI.CreateVerticalGroup(root.transform, "Text", 2f, null);
        FabricUI.AddLayout(textCol, 0f, -1f, -1f, -1f, 1f, -1f, false); // the row takes what the thumb leaves
        textCol.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        var name = KitParts.Label(textCol.transform, "", 16, GUIHelper.ColText);
        name.gameObject.name = "Name";
        KitParts.Clip(name);
        var sub = KitParts.Label(textCol.transform, "", 14, GUIHelper.ColMuted);
        sub.gameObject.name = "Sub";
        KitParts.Clip(sub);
        return (RectTransform)root.transform;
    }

    /// <summary>Fills an animator row and wires its click to select that animator.</summary>
    static void BindObjectRow(RectTransform row, int i)
    {
        var e = _lbObjectRows[i];
        // An entry counts as stopped when it is stale or its live animator is gone.
        var stopped = e.Stale || e.Live == null;
        // After the picture, which the rows' own measure does not account for.
        var width = row.rect.width - FabricUI.S(ThumbSlot + 24f);
        var name = row.Find("Text/Name").GetComponent<Text>();
        FitOrSet(name, e.Name, width);
        name.color = stopped ? ColStoppedText : GUIHelper.ColText;
        FitOrSet(row.Find("Text/Sub").GetComponent<Text>(),
            $"{e.ClipName}  ·  {e.Frame + 1}/{e.FrameCount}" + (stopped ? "  " + Loc.T("(stopped)") : ""),
            width);
        ShowThumb(row.Find("Thumb/Picture").GetComponent<RawImage>(), e.FrameColl, e.SpriteId, stopped);
        KitParts.MarkSelected(row, SelectedAnimator == e.Name);
        // Rows are reused as the list scrolls, so the click is reassigned on every bind to capture
        // the entry now shown.
        row.GetComponent<KitClickable>().Click = () =>
        {
            SelectAnimator(e.Name);
            RefreshLibrary();
            RefreshPreview();
        };
    }

    /// <summary>
    /// The sprite into the thumbnail picture: an upright copy of it when there is one, else its UV
    /// rectangle on the atlas, scaled to fit the slot and dimmed when the animator has stopped.
    /// </summary>
    static void ShowThumb(RawImage raw, tk2dSpriteCollectionData coll, int spriteId, bool dim)
    {
        // The picture is hidden first, so an early return leaves no picture from the row's
        // previous binding.
        raw.enabled = false;
        if (coll == null || coll.spriteDefinitions == null || spriteId < 0 || spriteId >= coll.spriteDefinitions.Length)
            return;
        var def = coll.spriteDefinitions[spriteId];
        // The instance material is preferred to the shared one when both exist.
        var mat = def.materialInst != null ? def.materialInst : def.material;
        var tex = mat != null ? mat.mainTexture : null;
        if (tex == null || def.uvs == null || def.uvs.Length < 4) return;

        var upright = GetUprightThumb(coll, spriteId, def, tex);
        // An upright copy is drawn whole. Otherwise only the sprite's UV bounds on the atlas are
        // shown.
        var rect = upright != null ? new Rect(0f, 0f, 1f, 1f) : UvBounds(def.uvs);
        var picture = upright != null ? upright : tex;
        var w = rect.width * picture.width;
        var h = rect.height * picture.height;
        var cap = FabricUI.S(36f); // what the picture is fitted into inside the slot
        // Aspect ratio is kept and small sprites are scaled up. For example, 72x36 at a cap of 36
        // gives scale 0.5 and 36x18, while 12x18 gives scale 2 and 24x36. Max(1, …) keeps a zero
        // size from dividing by zero.
        var scale = Mathf.Min(cap / Mathf.Max(1f, w), cap / Mathf.Max(1f, h));
        raw.texture = picture;
        raw.uvRect = rect;
        raw.color = dim ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
        var rt = raw.rectTransform;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = new Vector2(w * scale, h * scale);
        rt.anchoredPosition = Vector2.zero;
        raw.enabled = true;
    }

    /// <summary>Fits the text to the width, or just sets it when the row has no measure yet (the first pass, off-screen).</summary>
    static void FitOrSet(Text t, string s, float w)
    {
        // A width of 1 or less means the row has not been measured yet.
        if (w > 1f) KitText.Fit(t, s, w);
        else t.text = s;
    }

    // ─── Clip list ─

    static void RefreshClipStage(AnimEntry e)
    {
        var stopped = e.Stale || e.Live == null;
        var lib = e.Library;
        var ownCollName = lib != null ? GetDominantCollection(lib) : null;
        FitPickedRow(e.Name, ownCollName);
        KitTip.Set(_pkName.gameObject, e.Name);
        _pkStopped.gameObject.SetActive(stopped);

        var hasClips = lib != null && lib.clips is { Length: > 0 };
        _lbNoLib.gameObject.SetActive(!hasClips);
        _lbSearch.transform.parent.gameObject.SetActive(hasClips);
        _lbSort.Root.SetActive(hasClips);
        _lbClips.gameObject.SetActive(hasClips);
        _lbConsole.SetActive(hasClips);
        // With no clips, the filter banner and the empty message are hidden too, and the listing
        // is skipped.
        if (!hasClips)
        {
            _lbLens.gameObject.SetActive(false);
            _lbClipsEmpty.gameObject.SetActive(false);
            return;
        }

        // Written without notifying, so the field's own change handler doesn't fire for a value
        // that is already the committed one.
        if (_lbSearch.text != (_clipSearch ?? ""))
            _lbSearch.SetTextWithoutNotify(_clipSearch ?? "");

        var using_lens = _lensSpriteName != null;
        _lbLens.gameObject.SetActive(using_lens);
        if (using_lens)
            _lbLens.SetLabel(string.Format(Loc.T("Reusing this sprite: {0}"), _lensSpriteName) + "  ✕");

        // While stopped, the clip last opened for viewing wins over the clip the animator stopped
        // on.
        _lbCurrent = (stopped ? e.ViewClip ?? e.Clip : e.Clip); // a clip you've opened stays highlighted through the Stopped detour

        var list = ListedClips(e, lib, out var mainCount, out var variantCount);
        _lbStampList = System.Diagnostics.Stopwatch.GetTimestamp();
        _listedClips = list; // the console's searches run against the same list the rows are laid out from
        if (variantCount > 0)
        {
            _lbCount.text = string.Format(Loc.T("{0} + {1} variants"), mainCount, variantCount);
            KitTip.Set(_lbCount.gameObject, Loc.T("Library clips + windy variants"));
        }
        else
        {
            // The total counts every slot in the library, including null or unnamed clips that are
            // never listed. Shown can therefore be lower than the total even with no search.
            _lbCount.text = $"{mainCount} / {lib.clips.Length}";
            KitTip.Set(_lbCount.gameObject, Loc.T("Shown / in the library"));
        }

        _lbClipsEmpty.gameObject.SetActive(list.Count == 0);
        _lbClips.gameObject.SetActive(list.Count > 0);

        // The same shape as the animator list: laid out again only when the list is different
        // clips or a different order rather than merely re-coloured; otherwise the rows are
        // re-bound, which re-reads the coverage dots.
        var sig = e.Name + "|" + ((int)_sort) + "|" + SpriteLoader.FileIndexVersion + "|" +
                  string.Join("|", list.Select(RuntimeHelpers.GetHashCode));
        if (sig != _lbClipsSig)
        {
            _lbClipsSig = sig;
            _lbRowsBuilt = true;
            _lbClipRows.Clear();
            _lbClipRows.AddRange(list);
            var kinds = new List<int>(list.Count);
            var heights = new List<float>(list.Count);
            for (var i = 0; i < list.Count; i++)
            {
                kinds.Add(0);
                heights.Add(FabricUI.S(ClipRowH));
            }

            _lbClips.SetItems(kinds, heights);
        }
        else _lbClips.Rebind();

        // The reveal runs after the rows are set, so the index it scrolls to belongs to the new
        // list. It fires once per pending request.
        if (_revealPending && _lbCurrent != null)
        {
            _revealPending = false;
            RevealCurrentClip();
        }

        _lbStampRows = System.Diagnostics.Stopwatch.GetTimestamp();
        RefreshConsole(e);
    }

    /// <summary>
    /// The clips to list for a selection: the library's own, then the clips of the animator's
    /// secondary libraries, filtered by the search and the sprite filter and ordered by the current
    /// sort. Names that occur more than once are collected in <c>_lbDupNames</c>.
    /// </summary>
    static List<tk2dSpriteAnimationClip> ListedClips(AnimEntry e, tk2dSpriteAnimation lib,
        out int mainCount, out int variantCount)
    {
        // Clips that are null or unnamed are never listed.
        var list = lib.clips.Where(c => c != null && !string.IsNullOrEmpty(c.name)).ToList();
        var extra = SecondaryLibClips(e, lib);
        if (extra != null) list.AddRange(extra);

        // Duplicate names are collected before the search and sprite filters run. A name still
        // counts as duplicated when its twin is filtered out of view.
        _lbDupNames.Clear();
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in list)
                if (!names.Add(c.name)) _lbDupNames.Add(c.name);
        }

        IEnumerable<tk2dSpriteAnimationClip> q = list;
        if (!string.IsNullOrEmpty(_clipSearch))
        {
            var s = _clipSearch;
            // The search is a case-insensitive substring match on the name.
            q = q.Where(c => c.name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        if (_lensSpriteId >= 0)
            q = q.Where(c => ClipUsesSprite(c, _lensColl, _lensSpriteId));

        // Under Recent, for a second after a resort, the rows keep the order they were built in
        // as long as they are still the same clips: a clip that moved the instant it was clicked
        // would put a different clip under the cursor for the next click.
        if (_sort == ClipSort.Recent && Time.unscaledTime < _lbRecentAt && _lbClipRows.Count > 0)
        {
            var set = new HashSet<tk2dSpriteAnimationClip>(q);
            var kept = _lbClipRows.Where(set.Contains).ToList();
            // Equal counts mean no clip has joined the list since the rows were built. A clip that
            // has left is simply dropped from the kept order.
            if (kept.Count == set.Count)
            {
                Counts(lib, kept, out mainCount, out variantCount);
                return kept;
            }
        }

        // Every full resort under Recent opens a new one-second window, which starts from now.
        if (_sort == ClipSort.Recent) _lbRecentAt = Time.unscaledTime + 1f;

        var ord = StringComparer.OrdinalIgnoreCase;
        var sorted = _sort switch
        {
            ClipSort.Recent => q.OrderByDescending(c => e.PlayedAt.TryGetValue(c, out var t) ? t : float.MinValue)
                .ThenBy(c => c.name, ord).ToList(),
            ClipSort.Todo => q.OrderBy(c =>
                {
                    var z = GetCoverage(lib, c);
                    // Sorts by covered share, lowest first. For example, 3 of 12 frames covered
                    // gives 0.25 and lists ahead of 6 of 12 at 0.5. A clip with no frames scores
                    // 1, so it sorts with the fully covered ones.
                    return z.Frames <= 0 ? 1f : (float)z.Shared / z.Frames;
                }).ThenBy(c => c.name, ord).ToList(),
            ClipSort.Frames => q.OrderByDescending(c => c.frames != null ? c.frames.Length : 0)
                .ThenBy(c => c.name, ord).ToList(),

            // Natural name order, with clips of the same name grouped by the collection they use.
            _ => q.OrderBy(c => c.name, NaturalOrder.Instance).ThenBy(c => PrimaryCollectionName(c) ?? "", ord).ToList()
        };

        Counts(lib, sorted, out mainCount, out variantCount);

        // The Collection column shows only when it carries information: a name that occurs more
        // than once, or a clip that plays from another collection than the library's own.
        _lbReserveColl = false;
        var libColl = GetDominantCollection(lib);
        foreach (var c in sorted)
        {
            var coll = PrimaryCollectionName(c);
            // A clip with no primary collection never brings the column in.
            if (coll == null) continue;
            if (_lbDupNames.Contains(c.name) || !string.Equals(coll, libColl, StringComparison.Ordinal))
            {
                _lbReserveColl = true;
                break;
            }
        }

        return sorted;
    }

    static void Counts(tk2dSpriteAnimation lib, List<tk2dSpriteAnimationClip> list,
        out int mainCount, out int variantCount)
    {
        // The library's own clips count as main; everything else listed is a variant.
        var mainSet = new HashSet<tk2dSpriteAnimationClip>(lib.clips);
        variantCount = list.Count(c => !mainSet.Contains(c));
        mainCount = list.Count - variantCount;
    }

    static RectTransform MakeClipRow(int kind, Transform parent)
    {
        var root = FabricUI.CreateHorizontalGroup(parent, "Clip", 8f,
            new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(5f), FabricUI.SI(5f)));
        KitParts.SelectableRow(root);
        var name = KitParts.Label(root.transform, "", 16, GUIHelper.ColText);
        name.gameObject.name = "Name";
        name.raycastTarget = true; // carries the tooltip for a name the row has shortened
        KitParts.Clip(name);
        FabricUI.AddLayout(name.gameObject, 0f, -1f, -1f, -1f, 1f, -1f, false); // the row takes what's left after the columns beside it

        // The per-clip frames chip, shown where the clip has some.
        KitChip.Create(root.transform, "A", KitChipTone.Accent).gameObject.name = "A";

        // Which collection the clip plays from, shown as a column when some clip in the list
        // needs telling apart. Raycast on so its tooltip can carry the full name.
        var coll = KitParts.Label(root.transform, "", 13, GUIHelper.ColFaint);
        coll.gameObject.name = "Coll";
        coll.raycastTarget = true;
        KitParts.Clip(coll);
        FabricUI.AddLayout(coll.gameObject, FabricUI.S(CollColW), -1f, FabricUI.S(CollColW), -1f, -1f, -1f,
            false); // fixed width, or the row can't reach the edge it aligns to

        // Replaced frames / total frames, as a bar and not a number.
        var cov = KitCoverage.Create(root.transform);
        cov.Root.name = "Coverage";
        var refs = root.AddComponent<ClipRowRefs>();
        refs.Coverage = cov;

        return (RectTransform)root.transform;
    }

}
