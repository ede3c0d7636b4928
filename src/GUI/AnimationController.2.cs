/*
 * Drives a two-stage browser: RefreshLibrary shows either the list of animated objects or, once an
 * entry with a clip is chosen and clip browsing is on, that entry's clips. Each stage fills a list
 * control through SetItems with parallel kind and size lists, rebuilding only when a signature
 * string changes and otherwise calling Rebind. The row factories name their children ("Text/Name",
 * "Thumb/Picture") so the bind methods can find them by path, so the two must change together.
 * Static fields carry timestamps, signatures, row lists and the sort window between passes, and
 * the timestamps feed the slow-refresh log.
 */
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using static Stitchwork.GUI.FabricUI;
using static Stitchwork.GUI.GUIHelper;

namespace Stitchwork.GUI;

// Sprite-library browser: pick an animator, then one of its clips.

internal static partial class AnimationController
{
  static void FitPickedRow(string name, string coll)
  {
    var total = _pkRow.rect.width;
    _pkName.text = name;
    _pkColl.text = coll ?? "";
    // Before layout has run the row has no width, so the texts are set but no sizing is done.
    if (total < 1f) return;

    // Fixed width is a scaled 80 plus the selector's preferred width and the two buttons' widths;
    // the name gets what is left, e.g. total 400 and fixed 220 leave free 180, and a name wanting
    // 150 leaves 30 for the collection.
    var fixedW = S(80f) + _pkSel.preferredWidth +
                 ((RectTransform)_pkChange.transform).rect.width + ((RectTransform)_pkPick.transform).rect.width;
    var free = Mathf.Max(0f, total - fixedW);
    var nameW = Mathf.Min(_pkName.preferredWidth, free);
    var rest = free - nameW;
    // The collection only shows when there is room left for it after the name.
    var showColl = !string.IsNullOrEmpty(coll) && rest >= S(ThumbSlot);
    _pkColl.gameObject.SetActive(showColl);
    AddLayout(_pkName.gameObject, nameW, -1f, 0f, -1f);
    KitText.Fit(_pkName, name, nameW);
    if (showColl)
    {
      var collW = Mathf.Min(_pkColl.preferredWidth, rest);
      AddLayout(_pkColl.gameObject, collW, -1f, 0f, -1f);
      KitText.Fit(_pkColl, coll, collW);
    }
  }

  internal static void RefreshLibrary()
  {
    // Nothing to refresh until the library panel has been built.
    if (_lbStage1 == null) return;
    var timed = Stopwatch.GetTimestamp();
    // Stamps are cleared so the log's breakdown only appears when the clip stage stamped them
    // during this pass.
    _lbStampList = _lbStampRows = 0;
    _lbRowsBuilt = false;
    _thumbsDrawn = 0;

    var sel = SelectedEntry();
    var clipStage = _browseClips && sel is { ClipName: not null };
    // Toggles only on a change; stage 1 is active exactly when stage 2 is not.
    if (_lbStage1.activeSelf == clipStage) _lbStage1.SetActive(!clipStage);
    if (_lbStage2.activeSelf != clipStage) _lbStage2.SetActive(clipStage);

    if (clipStage) RefreshClipStage(sel);
    else RefreshObjectStage();

    NoteSlowRefresh(clipStage, timed);
  }

  // Shows only when a pass costs enough to be seen, at most once a second.
  static void NoteSlowRefresh(bool clips, long t0)
  {
    var now = Stopwatch.GetTimestamp();
    // MsPerTick turns Stopwatch ticks into milliseconds.
    var ms = (now - t0) * MsPerTick;
    // Passes under 8 ms are never logged, and _lbSlowNoteAt allows at most one note per second.
    if (ms < 8 || Time.unscaledTime < _lbSlowNoteAt) return;
    _lbSlowNoteAt = Time.unscaledTime + 1f;

    // The breakdown splits the pass at the two stamps: up to the end of listing, then building or
    // rebinding rows, then the console refresh.
    var detail = clips && _lbStampRows != 0
      ? $"list {(_lbStampList - t0) * MsPerTick:F1}, rows {(_lbStampRows - _lbStampList) * MsPerTick:F1} " +
        $"({(_lbRowsBuilt ? "built again" : "bound again")}), console {(now - _lbStampRows) * MsPerTick:F1}"
      : $"rows {ms:F1}";
    Plugin.Logger.LogDebug($"[AnimLib] {(clips ? "clip" : "object")} list refresh {ms:F1} ms: {detail}; " +
                           $"{_thumbsDrawn} thumb(s) drawn.");
  }

  static void RefreshObjectStage()
  {
    _lbObjectRows.Clear();
    // false orders before true, so the hero entry comes first, then the rest by Seq; entries
    // without a clip name are skipped.
    foreach (var e in _entries.Values.OrderBy(x => x.Name != HeroName).ThenBy(x => x.Seq))
      if (e.ClipName != null) _lbObjectRows.Add(e);

    _lbHint.SetActive(SelectedAnimator == null);
    _lbObjectsEmpty.gameObject.SetActive(_lbObjectRows.Count == 0);
    _lbObjects.gameObject.SetActive(_lbObjectRows.Count > 0);

    // Same names in the same order only rebind, so frames and thumbs update without rebuilding the
    // rows.
    var sig = string.Join("|", _lbObjectRows.Select(x => x.Name));
    if (sig != _lbObjectsSig)
    {
      _lbObjectsSig = sig;
      var sizes = new List<float>(_lbObjectRows.Count);
      var kinds = new List<int>(_lbObjectRows.Count);
      // Every row is of kind 0 with the same scaled height.
      for (var i = 0; i < _lbObjectRows.Count; i++) { kinds.Add(0); sizes.Add(S(ObjectRowH)); }
      _lbObjects.SetItems(kinds, sizes);
    }
    else _lbObjects.Rebind();
  }


  static RectTransform MakeObjectRow(int kind, Transform parent)
  {
    var row = CreateHorizontalGroup(parent, "Object", 8f,
      new RectOffset(SI(8f), SI(8f), SI(7f), SI(7f)));
    KitParts.SelectableRow(row);

    var thumb = new UnityEngine.GameObject("Thumb", typeof(RectTransform));
    thumb.transform.SetParent(row.transform, false);
    AddLayout(thumb, S(ThumbSlot), S(ThumbSlot), S(ThumbSlot), S(ThumbSlot));
    var img = thumb.AddComponent<Image>();
    img.sprite = CreateRoundedSprite(SI(3f), SI(8f));
    img.type = Image.Type.Sliced;
    img.color = ColSurface2;
    img.raycastTarget = false;
    AddBorder(thumb, ColBorder, 3);
    // The picture child is sized and placed by ShowThumb on each bind.
    var pic = new UnityEngine.GameObject("Picture", typeof(RectTransform));
    pic.transform.SetParent(thumb.transform, false);
    pic.AddComponent<RawImage>().raycastTarget = false;

    var col = CreateVerticalGroup(row.transform, "Text", 2f);
    // The text column takes the flexible width left beside the fixed thumb slot.
    AddLayout(col, 0f, -1f, -1f, -1f, 1f);
    col.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
    var name = KitParts.Label(col.transform, "", 16, ColText);
    name.gameObject.name = "Name";
    KitParts.Clip(name);
    var sub = KitParts.Label(col.transform, "", 14, ColMuted);
    sub.gameObject.name = "Sub";
    KitParts.Clip(sub);
    return (RectTransform)row.transform;
  }

  static void BindObjectRow(RectTransform row, int i)
  {
    var e = _lbObjectRows[i];
    // An entry counts as stopped when flagged stale or when its live object is gone.
    var stale = e.Stale || e.Live == null;
    // The text width leaves a fixed S(64f) for the thumb and spacing.
    var textW = row.rect.width - S(64f);
    var name = row.transform.Find("Text/Name").GetComponent<Text>();
    FitOrSet(name, e.Name, textW);
    name.color = stale ? ColStoppedText : ColText;
    FitOrSet(row.transform.Find("Text/Sub").GetComponent<Text>(),
      $"{e.ClipName}  ·  {e.Frame + 1}/{e.FrameCount}" + (stale ? "  " + Loc.T("(stopped)") : ""), textW);

    ShowThumb(row.transform.Find("Thumb/Picture").GetComponent<RawImage>(),
      e.FrameColl, e.SpriteId, stale);

    KitParts.MarkSelected(row, SelectedAnimator == e.Name);
    // The handler is replaced on every bind because a row may be bound to a different entry each
    // time.
    row.GetComponent<KitClickable>().Click = () => { SelectAnimator(e); RefreshLibrary(); RefreshPreview(); };
  }

  // The current frame, drawn from its sprite; hidden for frames that do not point at a sprite.
  // Fit with the aspect held, centred, dimmed while the object is stopped.
  static void ShowThumb(RawImage raw, tk2dSpriteCollectionData coll, int spriteId, bool dim)
  {
    // Disabled first so that every early return leaves no stale picture showing.
    raw.enabled = false;
    if (coll == null || coll.spriteDefinitions == null || spriteId < 0 ||
        spriteId >= coll.spriteDefinitions.Length) return;
    var def = coll.spriteDefinitions[spriteId];
    // The material instance wins over the shared material when both exist.
    var mat = def.materialInst != null ? def.materialInst : def.material;
    var whole = mat != null ? mat.mainTexture : null;
    if (whole == null || def.uvs == null || def.uvs.Length < 4) return;

    // An upright thumb is drawn whole; otherwise the page is cut down to the sprite's UV bounds.
    var tex = GetUprightThumb(coll, spriteId, def, whole);
    // An upright thumb is a texture of its own and uses the full UV rect; otherwise UvBounds crops
    // the page.
    var uv = tex != null ? new Rect(0, 0, 1, 1) : UvBounds(def.uvs);
    if (tex == null) tex = whole;
    var w = uv.width * tex.width;
    var h = uv.height * tex.height;

    var max = S(ThumbSlot - 4f);
    // k fits the larger side into the slot less 4; e.g. w 100, h 50, max 60 gives k 0.6 and a
    // 60×30 picture. Max(1, …) keeps an empty size from dividing by zero.
    var k = Math.Min(max / Math.Max(1f, w), max / Math.Max(1f, h));

    raw.texture = tex;
    raw.uvRect = uv;
    raw.color = dim ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
    var rt = raw.rectTransform;
    rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
    rt.sizeDelta = new Vector2(w * k, h * k);
    rt.anchoredPosition = Vector2.zero;
    raw.enabled = true;
  }

  static void FitOrSet(Text t, string s, float w)
  {
    // Widths of 1 or less mean no layout yet, so the text is set without fitting.
    if (w > 1f) KitText.Fit(t, s, w);
    else t.text = s;
  }

  // (stage 2)

  static void RefreshClipStage(AnimEntry e)
  {
    var stale = e.Stale || e.Live == null;
    var lib = e.Library;

    var coll = lib != null ? GetDominantCollection(lib) : null;
    FitPickedRow(e.Name, coll);
    KitTip.Set(_pkName.gameObject, e.Name);
    _pkStopped.gameObject.SetActive(stale);

    // With no clips, the search, sort, list and console are hidden and only the no-library notice
    // shows.
    var hasClips = lib != null && lib.clips != null && lib.clips.Length > 0;
    _lbNoLib.gameObject.SetActive(!hasClips);
    _lbSearch.transform.parent.gameObject.SetActive(hasClips);
    _lbSort.Root.SetActive(hasClips);
    _lbClips.gameObject.SetActive(hasClips);
    _lbConsole.SetActive(hasClips);
    if (!hasClips)
    {
      _lbLens.gameObject.SetActive(false);
      _lbClipsEmpty.gameObject.SetActive(false);
      return;
    }

    // SetTextWithoutNotify keeps the field in line with the stored search without raising its
    // change event.
    if (_lbSearch.text != (_clipSearch ?? "")) _lbSearch.SetTextWithoutNotify(_clipSearch ?? "");
    var lens = _lensSpriteName != null;
    _lbLens.gameObject.SetActive(lens);
    if (lens) _lbLens.SetLabel(string.Format(Loc.T("Reusing this sprite: {0}"), _lensSpriteName) + "  ✕");

    // A stopped object shows its view clip where it has one.
    _lbCurrent = stale ? e.ViewClip ?? e.Clip : e.Clip;

    // ListedClips also sets _lbReserveColl and _lbDupNames as side effects.
    var list = ListedClips(e, lib, out var mainCount, out var variantCount);
    _lbStampList = Stopwatch.GetTimestamp();
    _listedClips = list;
    if (variantCount > 0)
    {
      _lbCount.text = string.Format(Loc.T("{0} + {1} variants"), mainCount, variantCount);
      KitTip.Set(_lbCount.gameObject, Loc.T("Library clips + windy variants"));
    }
    else
    {
      // Without variants the count reads shown over total, e.g. a search leaving 12 of 40 clips
      // shows "12 / 40".
      _lbCount.text = $"{mainCount} / {lib.clips.Length}";
      KitTip.Set(_lbCount.gameObject, Loc.T("Shown / in the library"));
    }

    _lbClipsEmpty.gameObject.SetActive(list.Count == 0);
    _lbClips.gameObject.SetActive(list.Count > 0);

    // The signature covers entry, sort, sprite file index version and the identity hash of each
    // listed clip in order, so any change in these rebuilds the rows.
    var sig = $"{e.Name}|{(int)_sort}|{SpriteLoader.FileIndexVersion}|" +
              string.Join("|", list.Select(c => RuntimeHelpers.GetHashCode(c)));
    if (sig != _lbClipsSig)
    {
      _lbClipsSig = sig;
      // Read by the slow-refresh log to tell a rebuild from a rebind.
      _lbRowsBuilt = true;
      _lbClipRows.Clear();
      _lbClipRows.AddRange(list);
      var sizes = new List<float>(list.Count);
      var kinds = new List<int>(list.Count);
      for (var i = 0; i < list.Count; i++) { kinds.Add(0); sizes.Add(S(ClipRowH)); }
      _lbClips.SetItems(kinds, sizes);
    }
    else _lbClips.Rebind();

    // The reveal runs once, after the rows for the current list exist.
    if (_revealPending && _lbCurrent != null)
    {
      _revealPending = false;
      RevealCurrentClip();
    }
    _lbStampRows = Stopwatch.GetTimestamp();
    RefreshConsole(e);
  }

  static List<tk2dSpriteAnimationClip> ListedClips(AnimEntry e, tk2dSpriteAnimation lib, out int mainCount, out int variantCount)
  {
    // Null and unnamed clips are dropped; clips from the secondary library are appended after
    // them.
    var all = lib.clips.Where(c => c != null && !string.IsNullOrEmpty(c.name)).ToList();
    var extra = SecondaryLibClips(e, lib);
    if (extra != null) all.AddRange(extra);

    _lbDupNames.Clear();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    // A name seen twice (ordinal, case-sensitive) goes into _lbDupNames; later this marks
    // collection names as worth showing.
    foreach (var cl in all) if (!seen.Add(cl.name)) _lbDupNames.Add(cl.name);

    IEnumerable<tk2dSpriteAnimationClip> query = all;
    if (!string.IsNullOrEmpty(_clipSearch))
    {
      var s = _clipSearch;
      // Case-insensitive substring match on the clip name.
      query = query.Where(c => c.name.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
    }
    if (_lensSpriteId >= 0)
      query = query.Where(c => ClipUsesSprite(c, _lensColl, _lensSpriteId));

    // "Recent" holds its order for a second after it was sorted, as long as the same clips
    // are shown, so rows don't jump away from under the cursor.
    if (_sort == ClipSort.Recent && Time.unscaledTime < _lbRecentAt && _lbClipRows.Count > 0)
    {
      // kept holds the previous rows, in their old order, that still pass the filters; when its
      // count equals the filtered count, that order is returned.
      var testedSet = new HashSet<tk2dSpriteAnimationClip>(query);
      var kept = _lbClipRows.Where(testedSet.Contains).ToList();
      if (kept.Count == testedSet.Count)
      {
        Counts(lib, kept, out mainCount, out variantCount);
        return kept;
      }
    }
    // The one-second window restarts only when a fresh Recent sort is made.
    if (_sort == ClipSort.Recent) _lbRecentAt = Time.unscaledTime + 1f;

    var cmp = StringComparer.OrdinalIgnoreCase;
    var ordered = _sort switch
    {
      ClipSort.Recent => query
        .OrderByDescending(c => e.PlayedAt.TryGetValue(c, out var t) ? t : float.MinValue)
        .ThenBy(c => c.name, cmp).ToList(),
      // Worst-covered first.
      ClipSort.Todo => query.OrderBy(c =>
        {
          var cv = GetCoverage(lib, c);
          // Shared over total frames, so 2 of 8 (0.25) lists before 4 of 8 (0.5); a clip without
          // frames scores 1 and goes to the end.
          return cv.Frames <= 0 ? 1f : (float)cv.Shared / cv.Frames;
        })
        .ThenBy(c => c.name, cmp).ToList(),
      ClipSort.Frames => query.OrderByDescending(c => c.frames != null ? c.frames.Length : 0)
        .ThenBy(c => c.name, cmp).ToList(),
      // Natural name order, then collection.
      _ => query.OrderBy(c => c.name, NaturalOrder.Instance)
        .ThenBy(c => PrimaryCollectionName(c) ?? "", cmp).ToList()
    };
    Counts(lib, ordered, out mainCount, out variantCount);

    // Collection names are worth showing once a clip sits outside the dominant collection
    // or shares its name with another clip.
    _lbReserveColl = false;
    var dominant = GetDominantCollection(lib);
    foreach (var cl in ordered)
    {
      var own = PrimaryCollectionName(cl);
      // Clips without a primary collection never reserve the column.
      if (own == null) continue;
      if (_lbDupNames.Contains(cl.name) || !string.Equals(own, dominant, StringComparison.Ordinal))
      {
        _lbReserveColl = true;
        break;
      }
    }

    return ordered;
  }

  // Main clips are the library's own; the rest are variants.
  static void Counts(tk2dSpriteAnimation lib, List<tk2dSpriteAnimationClip> list, out int mainCount, out int variantCount)
  {
    // Anything not in the library's own clip array, such as a secondary-library clip, counts as a
    // variant; e.g. 30 listed with 5 from outside gives 25 + 5.
    var mainSet = new HashSet<tk2dSpriteAnimationClip>(lib.clips);
    variantCount = list.Count(c => !mainSet.Contains(c));
    mainCount = list.Count - variantCount;
  }


  static RectTransform MakeClipRow(int kind, Transform parent)
  {
    var row = CreateHorizontalGroup(parent, "Clip", 8f,
      new RectOffset(SI(8f), SI(8f), SI(5f), SI(5f)));
    KitParts.SelectableRow(row);

    var t = KitParts.Label(row.transform, "", 16, ColText);
    t.gameObject.name = "Name";
    t.raycastTarget = true;
    KitParts.Clip(t);
    AddLayout(t.gameObject, 0f, -1f, -1f, -1f, 1f);

    // The chip is named "A" so a bind can find it by that name.
    KitChip.Create(row.transform, "A", KitChipTone.Accent).gameObject.name = "A";
    var coll = KitParts.Label(row.transform, "", 13, ColFaint);
    coll.gameObject.name = "Coll";
    coll.raycastTarget = true;
    KitParts.Clip(coll);
    // The collection column has a fixed scaled width beside the flexible name.
    AddLayout(coll.gameObject, S(CollColW), -1f, S(CollColW), -1f);
    var cov = KitCoverage.Create(row.transform);
    cov.Root.name = "Coverage";

    // The row keeps a reference to its coverage widget on a ClipRowRefs component.
    row.gameObject.AddComponent<ClipRowRefs>().Coverage = cov;
    return (RectTransform)row.transform;
  }
}
