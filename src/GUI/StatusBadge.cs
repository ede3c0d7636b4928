/*
 * Keeps a corner readout on the root canvas showing enabled packs, the conflict total and the
 * scene name; Ensure builds it once, and it is rebuilt when the UI scale changes. Each LateUpdate
 * decides visibility, rewrites texts only when counts, scene or language change, rebuilds the
 * stitched trim for the settled width, and picks a rest spot clear of open panels. Left edge,
 * bottom offset and tuck amount are tweened values, and the drawn x mixes the chosen left edge
 * with an off-stage x by the tuck amount. The badge blocks no raycasts, so LateUpdate works out
 * hover, tooltips and clicks on the eye or the body from the mouse position itself.
 */
using System;
using System.Collections.Generic;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI;

/// <summary>
/// Small status readout in the bottom-left corner: enabled packs, covered count and the
/// active scene. Clicking it opens the pack manager; the eye toggles auto-hide.
/// </summary>
internal sealed class StatusBadge : MonoBehaviour
{
    /// <summary>
    /// Single instance made by Ensure; while it is set, Ensure creates nothing.
    /// </summary>
    private static StatusBadge _inst;

    private static readonly Color Cloth = new Color(0.149f, 0.110f, 0.090f, .94f);
    private static readonly Color ClothEdge = new Color(0.290f, 0.227f, 0.192f, 1f);

    /// <summary>
    /// Tint for the seam frame sprite drawn inside the plate.
    /// </summary>
    private static readonly Color Thread = new Color(0.867f, .847f, .816f, .45f);

    // Design px: the margin from the game frame's left and bottom edges.
    private const float Home = 10f;
    private const float MaxW = 440f;
    private const float EyeW = 32f;

    // While auto-hide is on, the badge stays out as long as the cursor is within this
    // many design px of the badge's right edge and top edge.
    private const float Near = 40f;
    // Time the cursor must be away before the tuck starts.
    private const float Grace = .4f;
    /// <summary>
    /// Seconds each position or tuck tween takes.
    /// </summary>
    private const float Glide = .28f;
    // Design pixels the tuck moves past the panel's right edge.
    private const float TuckClear = 20f;
    private const float SeamInset = 5f;
    private const float SeamStop = 11.5f;

    private const float Period = 12f;                    // the stitch's repeat
    /// <summary>
    /// Height of one stitch run in design px; it is also the open group's bottom padding, which
    /// leaves room for the runs.
    /// </summary>
    private const float StitchH = 13f;
    /// <summary>
    /// How far the coloured runs hang below the badge bottom; the shadow run hangs 3.5.
    /// </summary>
    private const float StitchDrop = 2.5f;

    private RectTransform _badge;
    private RectTransform _eye;
    private RectTransform _blanket;
    private Text _packs, _covered, _sub;
    private GameObject _coveredRow;
    private Image _eyeIcon;
    private Image _eyeLit;
    private KitTip _openTip, _eyeTip, _tipShown;
    /// <summary>
    /// Tweened design-px values: left edge, bottom offset, and tuck from 0 (fully out) to 1 (fully
    /// tucked).
    /// </summary>
    private KitValue _x, _bottom, _tuck;
    /// <summary>
    /// UI scale the current badge was built at; LateUpdate rebuilds the badge when GUIHelper.Scale
    /// no longer matches it.
    /// </summary>
    private float _builtScale;
    /// <summary>
    /// Unscaled time at which the tuck may start, or -1 while no countdown runs.
    /// </summary>
    private float _tuckAt = -1f;
    private bool _auto;

    /// <summary>
    /// Shared buffer that CanvasPanelDragger.OpenRects refills with open panel rects on each Place
    /// call.
    /// </summary>
    private static readonly List<Rect> _panels = new List<Rect>();
    /// <summary>
    /// Last values written to the labels and trim; -1 and null make the first Refresh and Stitch
    /// write everything.
    /// </summary>
    private int _packsSeen, _coveredSeen;
    private int _locSeen = -1;
    private string _sceneSeen;
    private float _stitchW = -1f;
    private int _stitchTabs = -1;

    internal static void Ensure()
    {
        // Returns early until the root canvas exists and once an instance is set, so repeated
        // calls create at most one badge.
        if (_inst != null || FabricUI.RootCanvas == null) return;
        var go = new GameObject("StatusBadge", typeof(RectTransform));
        go.transform.SetParent(FabricUI.RootCanvas.transform, false);
        // As first sibling it draws before the canvas's other children, so they render over the
        // badge.
        go.transform.SetAsFirstSibling();
        FabricUI.SetStretch((RectTransform)go.transform);
        _inst = go.AddComponent<StatusBadge>();
        _inst.Build();
    }

    private void Build()
    {
        _builtScale = GUIHelper.Scale;
        _auto = Plugin.Config != null && Plugin.Config.StatusBadgeAutoHide;
        // Clears the change caches so a rebuilt badge gets its texts and trim written again
        // instead of keeping empty labels.
        _packsSeen = _coveredSeen = _locSeen = -1;
        _sceneSeen = null;
        _tipShown = null;
        _stitchW = _stitchTabs = -1;

        var holder = FabricUI.CreateHorizontalGroup(transform, "Badge", 0f);
        _badge = (RectTransform)holder.transform;
        _badge.anchorMin = _badge.anchorMax = _badge.pivot = Vector2.zero;
        var hlg = holder.GetComponent<HorizontalLayoutGroup>();
        hlg.childAlignment = TextAnchor.UpperLeft;   // eye top-aligned with the text
        hlg.childForceExpandHeight = true;
        var fit = holder.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var grp = holder.AddComponent<CanvasGroup>();
        // UI raycasts pass through the whole badge; LateUpdate tests the mouse against the badge
        // and eye rects itself.
        grp.blocksRaycasts = grp.interactable = false;

        // Shadow under the plate, then the plate.
        FabricUI.SetStretch(Layer(_badge, "Shadow", new Color(0f, 0f, 0f, .4f),
              KitSprites.SoftShadow(FabricUI.SI(8), FabricUI.SI(6)))
            .rectTransform, -FabricUI.S(6f), -FabricUI.S(6f), -FabricUI.S(4f), -FabricUI.S(8f));
        FabricUI.AddBorder(Layer(_badge, "Cloth", Cloth,
            FabricUI.CreateRoundedSprite(FabricUI.SI(8), FabricUI.SI(TuckClear))).gameObject,
            ClothEdge, 8, 1);

        // Open: pack and covered counts over the scene name.
        var open = FabricUI.CreateVerticalGroup(_badge, "Open", 3f,
            new RectOffset(FabricUI.SI(15), FabricUI.SI(14), FabricUI.SI(Home), FabricUI.SI(StitchH)));
        var line = Stitchwork.GUI.Kit.KitParts.Row(open.transform, "Line", Period);
        var packs = Stitchwork.GUI.Kit.KitParts.Row(line, "Packs", 6f);
        _packs = Stitchwork.GUI.Kit.KitParts.Label(packs, "", 14, GUIHelper.ColConfirm, false);
        var covered = Stitchwork.GUI.Kit.KitParts.Row(line, "Covered", 5f);
        _coveredRow = covered.gameObject;
        Stitchwork.GUI.Kit.KitParts.Icon(covered, "layers-intersect", GUIHelper.ColConflict, 14f);
        _covered = Stitchwork.GUI.Kit.KitParts.Label(covered, "", 14, GUIHelper.ColConflict, false);
        _sub = Stitchwork.GUI.Kit.KitParts.Label(open.transform, "", 13, GUIHelper.ColFaint, false);
        _openTip = KitTip.Set(open, "");

        // Eye: the auto-hide toggle, with raycasts off like the rest of the badge.
        var eyeGo = new GameObject("Eye", typeof(RectTransform));
        eyeGo.transform.SetParent(_badge, false);
        _eye = (RectTransform)eyeGo.transform;
        FabricUI.AddLayout(eyeGo, FabricUI.S(EyeW), -1, FabricUI.S(EyeW));
        var eyeHit = eyeGo.AddComponent<CanvasGroup>();
        eyeHit.blocksRaycasts = false;

        // The lit disc shows behind the glyph while the cursor is over the eye.
        _eyeLit = Stitchwork.GUI.Kit.KitParts.Layer(_eye, "Lit",
            FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(Period)), new Color(1f, 1f, 1f, .06f));
        FabricUI.SetStretch(_eyeLit.rectTransform, FabricUI.S(5f), FabricUI.S(7f), FabricUI.S(7f), FabricUI.S(StitchH));
        _eyeLit.gameObject.SetActive(false);
        _eyeIcon = Stitchwork.GUI.Kit.KitParts.Layer(_eye, "Icon", null, GUIHelper.ColFaint);
        _eyeIcon.preserveAspect = true;
        var er = _eyeIcon.rectTransform;
        er.anchorMin = er.anchorMax = new Vector2(.5f, .5f);
        er.sizeDelta = new Vector2(FabricUI.S(16f), FabricUI.S(16f));
        _eyeTip = KitTip.Set(eyeGo, "");

        // The seam frame, clipped short of the badge's bottom edge.
        var seamGo = new GameObject("SeamMask", typeof(RectTransform));
        seamGo.transform.SetParent(_badge, false);
        FabricUI.AddLayout(seamGo, -1, -1, -1, -1, -1, -1, true);
        FabricUI.SetStretch((RectTransform)seamGo.transform, 0f, 0f, 0f, FabricUI.S(SeamStop));
        seamGo.AddComponent<RectMask2D>();
        var seam = Stitchwork.GUI.Kit.KitParts.Layer(seamGo.transform, "Seam", Stitchwork.GUI.Kit.KitAssets.Frame("stitch-frame"), Thread);
        seam.type = Image.Type.Sliced;
        seam.pixelsPerUnitMultiplier = Stitchwork.GUI.Kit.KitAssets.FrameMultiplier;
        FabricUI.SetStretch(seam.rectTransform, FabricUI.S(SeamInset), FabricUI.S(SeamInset),
                                      FabricUI.S(SeamInset), FabricUI.S(-6.5f)); // sits just over the hem
        // Without the frame sprite the seam image is switched off rather than drawn as a plain
        // tinted rectangle.
        if (seam.sprite == null) seam.enabled = false;

        // The blanket: stitch runs, thread and shadow, built by Stitch().
        var blanketGo = new GameObject("Blanket", typeof(RectTransform));
        blanketGo.transform.SetParent(_badge, false);
        FabricUI.AddLayout(blanketGo, -1, -1, -1, -1, -1, -1, true);
        _blanket = FabricUI.SetStretch((RectTransform)blanketGo.transform, 0f, 0f, 0f, 0f);

        _x = new KitValue(Home);
        _bottom = new KitValue(Home);
        _tuck = new KitValue(_auto ? 1f : 0f);   // never glide in from shown at boot
        // Sets the eye glyph and tip text from the auto-hide setting just loaded.
        PaintEye();
    }

    private static Image Layer(RectTransform badge, string name, Color c, Sprite sprite)
    {
        var img = Stitchwork.GUI.Kit.KitParts.Layer(badge, name, sprite, c);
        FabricUI.AddLayout(img.gameObject, -1, -1, -1, -1, -1, -1, true);
        return img;
    }

    /// <summary>
    /// Builds the run at the badge's settled width: whole periods, centred, over a
    /// shadow run, with the periods split into coloured bands. Once per width and band count.
    /// </summary>
    private void Stitch(float w, bool creator)
    {
        // Creator mode gets eight bands, one per tab colour; otherwise it gets two.
        int tabs = creator ? 8 : 2;
        // Skips the rebuild when neither width nor band count changed. Width and count are
        // recorded before the sprite and width checks, so a run skipped for a missing sprite or a
        // narrow badge is not retried until one of them changes.
        if (Mathf.Approximately(w, _stitchW) && tabs == _stitchTabs) return;
        _stitchW = w; _stitchTabs = tabs;
        // Old runs are removed back to front; Unity's Destroy takes effect at the end of the
        // frame.
        for (int i = _blanket.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(_blanket.GetChild(i).gameObject);

        var sprite = KitAssets.Stitch("blanket");
        // One period kept free at each end.
        int n = Mathf.FloorToInt((w - 2f * Period) / Period);
        if (sprite == null || n <= 0) return;
        float x0 = (w - n * Period) * .5f;
        Run(sprite, "Shadow", new Color(0f, 0f, 0f, .45f), x0, n, 3.5f);

        for (int i = 0; i < n;)
        {
            // Integer division maps period i to band i * tabs / n; with tabs 2 and n 14, periods
            // 0–6 fall in band 0 and 7–13 in band 1, and the Min caps the band at the last tab.
            int band = Mathf.Min(tabs - 1, i * tabs / n);
            // len grows while the next period falls in the same band, so each band becomes a
            // single run.
            int len = 1;
            while (i + len < n && Mathf.Min(tabs - 1, (i + len) * tabs / n) == band) len++;
            // Creator uses every tab colour; otherwise two bands, the first and the last tab's.
            int c = creator ? band : band == 0 ? 0 : 7;
            Run(sprite, "Band" + c, GUIHelper.TabIdentity[c].Item1, x0 + i * Period, len, StitchDrop);
            i += len;
        }
    }

    /// <summary>
    /// One uniform run: <paramref name="periods"/> copies of the period, bottom-anchored
    /// and scaled.
    /// </summary>
    private void Run(Sprite sprite, string name, Color c, float x, int periods, float drop)
    {
        var band = Stitchwork.GUI.Kit.KitParts.Layer(_blanket, name, sprite, c);
        band.type = Image.Type.Sliced;
        band.pixelsPerUnitMultiplier = Stitchwork.GUI.Kit.KitAssets.FrameMultiplier;
        var r = band.rectTransform;
        r.anchorMin = r.anchorMax = r.pivot = Vector2.zero;
        // Size and position are given in design px and converted by FabricUI.S; the negative y
        // lets the run hang below the badge's bottom edge.
        r.sizeDelta = new Vector2(FabricUI.S(periods * Period), FabricUI.S(StitchH));
        r.anchoredPosition = new Vector2(FabricUI.S(x), -FabricUI.S(drop));
    }

    private void LateUpdate()
    {
        // A scale change rebuilds the whole badge, because every size was baked in at the old
        // scale.
        if (!Mathf.Approximately(_builtScale, GUIHelper.Scale))
        // Drop the tooltip before its parent dies.
        { Tip(null); Destroy(_badge.gameObject); Build(); }

        // The badge is hidden while the status overlay is off, world picking is active, GiveWay
        // names an element, or the whole UI is hidden.
        bool show = Plugin.ShowStatusOverlay && !WorldPickMode.Active
                    && GiveWay.To == null && !FabricUI.Hidden;
        if (_badge.gameObject.activeSelf != show) _badge.gameObject.SetActive(show);
        // Hiding also drops any tooltip so it is not left on the shared layer.
        if (!show) { Tip(null); return; }
        Refresh();

        float s = GUIHelper.Scale;
        // Width and height in design px, measured after layout has sized the badge.
        float w = _badge.rect.width / s, h = _badge.rect.height / s;
        // The trim follows the measured width and the creator-tabs setting.
        Stitch(w, Plugin.Config.CreatorTabs);
        Place(w, h);

        Vector2 screen = Input.mousePosition;
        float mx = screen.x / s;
        float my = (Screen.height - screen.y) / s;   // top-left y-down

        // The cursor counts as near when it is left of the badge's right edge plus Near
        // and below its top edge minus Near.
        float left = _x.Value;
        // Badge top in y-down design px: stage height minus the bottom offset and the height.
        float top = KitDock.StageH - _bottom.Value - h;
        bool near = mx <= left + w + Near && my >= top - Near;

        // Tuck only after the cursor has stayed away for the grace time.
        if (!_auto || near) { _tuckAt = -1f; _tuck.To(0f, Glide); }
        else if (_tuck.Target < .5f)
        {
            // The first frame away starts the countdown, and the tuck glides in once it runs out;
            // the branch is skipped while the tuck target is already 1, so the countdown does not
            // restart while tucked.
            if (_tuckAt < 0f) _tuckAt = Time.unscaledTime + Grace;
            else if (Time.unscaledTime >= _tuckAt) { _tuckAt = -1f; _tuck.To(1f, Glide); }
        }

        // At tuck 0 the badge sits at its chosen x; at 1 its right edge lies TuckClear px left of
        // the stage. E.g. left 10, w 200, tuck .5 gives lerp(10, -220, .5) = -105 design px, which
        // is then multiplied by the scale.
        var rest = new Vector2(Mathf.Lerp(left, -w - TuckClear, _tuck.Value) * s,
                               _bottom.Value * s);
        if (_badge.anchoredPosition != rest) _badge.anchoredPosition = rest;

        // Covered by another panel or a dialog, the badge takes no hover.
        bool hover = !KitDialog.Open && !CanvasPanelDragger.AnyDragging && !CanvasPanelDragger.AnyCovers(screen) &&
                     RectTransformUtility.RectangleContainsScreenPoint(_badge, screen);

        // The eye counts only while the badge itself is hovered, so a covered eye stays unlit.
        bool hotArea = hover && RectTransformUtility.RectangleContainsScreenPoint(_eye, screen);
        if (_eyeLit.gameObject.activeSelf != hotArea) _eyeLit.gameObject.SetActive(hotArea);
        _eyeIcon.color = hotArea ? GUIHelper.ColText : GUIHelper.ColFaint;

        // The eye tip shows over the eye, the counts tip elsewhere on the badge, and no tip when
        // the badge is not hovered.
        Tip(!hover ? null : hotArea ? _eyeTip : _openTip);
        if (hover && Input.GetMouseButtonDown(0))
        {
            // A click on the eye toggles auto-hide; a click anywhere else on the badge opens the
            // pack manager.
            if (hotArea) ToggleAuto();
            else CanvasPackManager.Show();
        }
    }

    /// <summary>
    /// Picks the rest spot: one margin in from the game frame's bottom-left corner, moved
    /// up above or right of any open panel that overlaps it.
    /// </summary>
    private void Place(float w, float h)
    {
        var (win, frame) = KitDock.GameFrame(KitDock.StageW, KitDock.StageH);
        // Starts one Home margin in from the game frame's left edge and from the window's bottom,
        // with y measured down from the stage top.
        float x = frame.x + Home;
        float bottom = KitDock.StageH - win.yMax + Home;

        // Badge rect in the same y-down stage coordinates as the panel rects.
        var area = new Rect(x, KitDock.StageH - bottom - h, w, h);
        CanvasPanelDragger.OpenRects(_panels);
        bool clash = false;
        float keep = float.MaxValue, beside = 0f;
        foreach (var r in _panels)
        {
            if (!r.Overlaps(area)) continue;
            clash = true;
            // keep tracks the highest top among overlapping panels, and beside tracks the furthest
            // right edge.
            keep = Mathf.Min(keep, r.y);
            beside = Mathf.Max(beside, r.xMax);
        }
        if (clash)
        {
            // over is the badge bottom placed 14 + Period px above the highest overlapping panel;
            // if that leaves the badge top at least 230 px down the stage, the badge moves up,
            // otherwise it moves right. E.g. panels topping at y 500 with h 50: over = 474, and
            // 474 - 50 = 424 ≥ 230, so it moves up.
            float over = keep - 14f - Period;
            if (over - h >= 230f) bottom = KitDock.StageH - over;   // up: above the panels
            else x = beside + Period;                              // right: beside them
        }

        // Glides when the arrangement changes; the tuck is left alone.
        if (!Mathf.Approximately(_x.Target, x))      _x.To(x, Glide);
        // Targets are compared rather than current values, so a running glide is not restarted
        // every frame.
        if (!Mathf.Approximately(_bottom.Target, bottom)) _bottom.To(bottom, Glide);
    }

    private void Refresh()
    {
        int packs = 0;
        // Enabled packs are counted every frame, but the text is rewritten only when a count or
        // the language changes.
        foreach (PackInfo p in PackManager.AllPacks) if (p.IsEnabled) packs++;
        int total = ConflictTracker.Total;

        // A changed Loc.Generation means the language switched, so every localised string is
        // rebuilt.
        bool lang = Loc.Generation != _locSeen;
        if (packs != _packsSeen || lang)
            _packs.text = string.Format(packs == 1 ? Loc.T("{0} pack") : Loc.T("{0} packs"), packs);
        if (total != _coveredSeen || lang)
        {
            // The covered row is hidden while the total is zero.
            _coveredRow.SetActive(total > 0);
            _covered.text = string.Format(Loc.T("{0} covered"), total);
        }
        if (lang) PaintEye();   // the tip follows the language
        _packsSeen = packs; _coveredSeen = total; _locSeen = Loc.Generation;

        // Refit the scene name only when the scene or the language changes.
        string scene = GUIHelper.ActiveSceneName;
        if (scene == _sceneSeen && !lang) return;
        _sceneSeen = scene;
        string name = string.IsNullOrEmpty(scene) ? Loc.T("(no scene)") : scene;
        // Fits the scene name into 379 design px of width.
        KitText.Fit(_sub, name, FabricUI.S(379f));
    }

    // Occupancy text for the tooltip, computed when the tip opens rather than every frame.
    private static string Counts()
    {
        string s = string.Format(Loc.T("{0} sprites"), SpriteLoader.LoadedSpriteCount) + "  ·  " +
                   string.Format(Loc.T("{0} clips"), AudioHandler.CachedClipCount);
        int rt = SpriteLoader.AtlasRTCount;
        if (rt > 0)
            s += "\n" + string.Format(rt == 1 ? Loc.T("{0} atlas RT ~{1} MB") : Loc.T("{0} atlas RTs ~{1} MB"),
                                      rt, (int)(SpriteLoader.AtlasVramBytes / 1048576L));
        return s;
    }

    // Swaps the tip shown on the shared tooltip layer.
    private void Tip(KitTip tip)
    {
        // Does nothing when the same tip is already up, so LateUpdate can call it every frame.
        if (tip == _tipShown) return;
        if (_tipShown != null) KitTooltipLayer.Exit(_tipShown);
        _tipShown = tip;
        if (tip == null) return;
        // The counts text is computed once, as the counts tip opens.
        if (tip == _openTip) _openTip.Text = Counts();
        KitTooltipLayer.Enter(tip);
    }

    /// <summary>
    /// Turns the hide-while-not-near mode on and off, saves it, and refreshes the eye.
    /// </summary>
    private void ToggleAuto()
    {
        _auto = !_auto;
        // Saved to config when one is loaded; otherwise only the field changes, and a rebuild
        // reads the setting as off.
        if (Plugin.Config != null) Plugin.Config.StatusBadgeAutoHide = _auto;
        PaintEye();
        Tip(null);   // LateUpdate re-resolves it against the eye it is now over
    }

    private void PaintEye()
    {
        // Glyph and tip text both follow _auto, and Refresh sets them again after a language
        // change.
        _eyeIcon.sprite = Stitchwork.GUI.Kit.KitAssets.PanelIcon(_auto ? "eye-off" : "eye");
        _eyeTip.Text = _auto ? Loc.T("Keep it shown")
                             : Loc.T("Hide until the cursor comes near the corner");
    }

    private void OnDisable() => Tip(null); // don't strand the tooltip on the layer
}
