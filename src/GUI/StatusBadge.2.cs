/*
 * Builds a corner status badge once under the root canvas (Ensure) and drives it each LateUpdate,
 * rebuilding it whenever the UI scale changes. Each frame it hides itself when the overlay is off,
 * in world-pick mode, or while something else has claimed the space through GiveWay. Otherwise it
 * rewrites its labels only when counts, language or scene change, redraws the stitched strip when
 * width or tab count change, and moves around open panels. It also slides off-screen when
 * auto-hide is on and the cursor is away. Position and tuck are KitValue animations read back
 * every frame; hover and clicks are hit-tested by hand, because the badge's CanvasGroup blocks
 * raycasts.
 */
using System.Collections.Generic;
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Packs;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI;

/// <summary>
/// The corner badge: the number of enabled packs, how many assets are covered, and the active
/// scene's name beneath. Hovering shows the loaded sprite, clip and atlas figures; clicking opens
/// the pack manager, and the eye toggles hiding the badge until the cursor comes near the corner.
/// Driven in LateUpdate.
/// </summary>
internal sealed class StatusBadge : MonoBehaviour
{
    /// <summary>
    /// Layout values are in unscaled units and are converted with FabricUI.S or SI when applied;
    /// Home is both the corner margin and the top padding, and MaxW bounds the scene label's width.
    /// </summary>
    const float Home = 10f, MaxW = 440f;
    /// <summary>
    /// EyeW is the eye column width, Near is how close the cursor must come to count as near, Grace
    /// is the delay in seconds before tucking, and Glide is the animation duration.
    /// </summary>
    const float EyeW = 32f, Near = 40f, Grace = 0.4f, Glide = 0.28f;
    /// <summary>
    /// TuckClear is the extra distance past the badge's own width that it travels when tucked, so
    /// no edge stays visible.
    /// </summary>
    const float TuckClear = 20f;
    const float SeamInset = 5f, SeamStop = 11.5f;
    /// <summary>
    /// Period is the width of one stitch repeat; StitchH is the strip height, and StitchDrop is how
    /// far the coloured bands sit below the badge's bottom edge.
    /// </summary>
    const float Period = 12f, StitchH = 13f, StitchDrop = 2.5f;

    static StatusBadge _inst;

    RectTransform _badge, _eye, _blanket;
    Text _packs, _covered, _sub;
    GameObject _coveredRow;
    Image _eyeIcon, _eyeLit;
    KitTip _openTip, _eyeTip, _tipShown;

    KitValue _x, _bottom, _tuck;
    /// <summary>
    /// _tuckAt is -1 when no tuck is pending, otherwise the unscaled time at which the tuck starts;
    /// _builtScale is the scale the visuals were built at.
    /// </summary>
    float _tuckAt = -1f, _builtScale;
    bool _auto;
    /// <summary>
    /// The -1 and null sentinels set in Build make the first Refresh write every label.
    /// </summary>
    int _packsSeen, _coveredSeen, _locSeen;
    string _sceneSeen;

    internal static void Ensure()
    {
        // Returns early when an instance already exists, so repeated calls create only one badge;
        // nothing is created until the root canvas exists.
        if (_inst != null || FabricUI.RootCanvas == null)
            return;
        var host = new GameObject("StatusBadge", typeof(RectTransform));
        host.transform.SetParent(FabricUI.RootCanvas.transform, false);
        // As first sibling it draws beneath the canvas's other children.
        host.transform.SetAsFirstSibling();
        FabricUI.SetStretch((RectTransform)host.transform);
        _inst = host.AddComponent<StatusBadge>();
        _inst.Build();
    }

    void Build()
    {
        // Build resets every cache, including the stitch cache, so a rebuild after a scale change
        // redraws the labels and the strip from scratch.
        _builtScale = GUIHelper.Scale;
        _auto = Plugin.Config != null && Plugin.Config.StatusBadgeAutoHide;
        _packsSeen = _coveredSeen = _locSeen = -1;
        _sceneSeen = null;
        _tipShown = null;
        _stitchW = -1f;
        _stitchTabs = -1;

        var openObj = FabricUI.CreateHorizontalGroup(transform, "Badge");
        _badge = openObj.transform as RectTransform;
        var badge = _badge;
        // Anchor and pivot at the bottom-left make anchoredPosition the offset of the badge's
        // bottom-left corner from the canvas's bottom-left corner, which LateUpdate sets directly.
        badge.anchorMax = badge.pivot = badge.anchorMin = Vector2.zero;
        var open = openObj.GetComponent<HorizontalLayoutGroup>();
        open.childAlignment = TextAnchor.UpperLeft;
        open.childForceExpandHeight = true;
        var fit = openObj.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        var cg = openObj.AddComponent<CanvasGroup>();
        // Raycasts are off, so hover and clicks are detected in LateUpdate with
        // RectangleContainsScreenPoint instead of UI events.
        cg.blocksRaycasts = cg.interactable = false;

        // Negative insets extend the soft shadow past the badge's edges.
        FabricUI.SetStretch(Layer(_badge, "Shadow", new Color(0f, 0f, 0f, 0.4f),
            KitSprites.SoftShadow(FabricUI.SI(8f), FabricUI.SI(6f))).rectTransform,
            -FabricUI.S(6f), -FabricUI.S(6f), -FabricUI.S(4f), -FabricUI.S(8f));

        FabricUI.AddBorder(Layer(_badge, "Cloth", Cloth,
                FabricUI.CreateRoundedSprite(FabricUI.SI(8f), FabricUI.SI(TuckClear))).gameObject,
            ClothEdge, 8, 1);

        var content = FabricUI.CreateVerticalGroup(_badge, "Open", 3f,
            new RectOffset(FabricUI.SI(15f), FabricUI.SI(14f), FabricUI.SI(Home), FabricUI.SI(StitchH)));
        var line = KitParts.Row(content.transform, "Line", Period);
        var packsRow = KitParts.Row(line, "Packs", 6f);
        _packs = KitParts.Label(packsRow, "", 14, GUIHelper.ColConfirm, false);
        var coveredRow = KitParts.Row(line, "Covered", 5f);
        _coveredRow = coveredRow.gameObject;
        KitParts.Icon(coveredRow, "layers-intersect", GUIHelper.ColConflict, 14f);
        _covered = KitParts.Label(coveredRow, "", 14, GUIHelper.ColConflict, false);
        _sub = KitParts.Label(content.transform, "", 13, GUIHelper.ColFaint, false);
        _openTip = KitTip.Set(content, "");

        var eyeObj = new GameObject("Eye", typeof(RectTransform));
        eyeObj.transform.SetParent(_badge, false);
        _eye = eyeObj.transform as RectTransform;
        FabricUI.AddLayout(eyeObj, FabricUI.S(EyeW), -1f, FabricUI.S(EyeW), -1f, -1f, -1f, false);
        eyeObj.AddComponent<CanvasGroup>().blocksRaycasts = false;
        _eyeLit = KitParts.Layer(_eye, "Lit", FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(Period)),
            new Color(1f, 1f, 1f, 0.06f), true, false);
        FabricUI.SetStretch(_eyeLit.rectTransform, FabricUI.S(5f), FabricUI.S(7f), FabricUI.S(7f), FabricUI.S(StitchH));
        _eyeLit.gameObject.SetActive(false);
        _eyeIcon = KitParts.Layer(_eye, "Icon", null, GUIHelper.ColFaint, true, false);
        _eyeIcon.preserveAspect = true;
        var icon = _eyeIcon.rectTransform;
        icon.anchorMax = icon.anchorMin = new Vector2(0.5f, 0.5f);
        icon.sizeDelta = new Vector2(FabricUI.S(16f), FabricUI.S(16f));
        _eyeTip = KitTip.Set(eyeObj, "");

        var maskObj = new GameObject("SeamMask", typeof(RectTransform));
        maskObj.transform.SetParent(_badge, false);
        FabricUI.AddLayout(maskObj);
        // The RectMask2D clips the seam frame to this rect; the frame's negative last inset pushes
        // it past the mask, so that part is cut off.
        FabricUI.SetStretch((RectTransform)maskObj.transform, 0f, 0f, 0f, FabricUI.S(SeamStop));
        maskObj.AddComponent<RectMask2D>();
        var seam = KitParts.Layer(maskObj.transform, "Seam", KitAssets.Frame("stitch-frame"), Thread, true, false);
        seam.type = Image.Type.Sliced;
        seam.pixelsPerUnitMultiplier = KitAssets.FrameMultiplier;
        FabricUI.SetStretch(seam.rectTransform, FabricUI.S(SeamInset), FabricUI.S(SeamInset),
            FabricUI.S(SeamInset), FabricUI.S(-(StitchH - 6.5f)));
        // If the stitch-frame sprite is missing, the seam is disabled rather than drawn blank.
        if (seam.sprite == null)
            seam.enabled = false;

        var blanketObj = new GameObject("Blanket", typeof(RectTransform));
        blanketObj.transform.SetParent(_badge, false);
        FabricUI.AddLayout(blanketObj);
        // Blanket only holds the runs made by Stitch, which destroys its children before
        // redrawing.
        _blanket = FabricUI.SetStretch((RectTransform)blanketObj.transform);

        _x = new KitValue(Home);
        _bottom = new KitValue(Home);
        // With auto-hide on, the badge starts fully tucked away.
        _tuck = new KitValue(_auto ? 1f : 0f);
        PaintEye();
    }

    static Image Layer(RectTransform badge, string name, Color c, Sprite sprite)
    {
        var img = KitParts.Layer(badge, name, sprite, c, true, false);
        FabricUI.AddLayout(img.gameObject);
        return img;
    }

    /// <summary>
    /// The last width and tab count the strip was drawn for; -1 forces a redraw.
    /// </summary>
    float _stitchW = -1f;
    int _stitchTabs = -1;

    /// <summary>
    /// Lays the stitched strip along the badge's bottom edge: a shadow run across the whole width,
    /// then one coloured band per tab group, eight with creator tabs and two without. Rebuilt only
    /// when the width or the tab count changes.
    /// </summary>
    void Stitch(float w, bool creator)
    {
        int tabs = creator ? 8 : 2;
        if (Mathf.Approximately(w, _stitchW) && tabs == _stitchTabs)
            return;
        _stitchW = w;
        _stitchTabs = tabs;

        for (int j = _blanket.childCount - 1; j >= 0; --j)
            Destroy(_blanket.GetChild(j).gameObject);

        var sprite = KitAssets.Stitch("blanket");
        // Leaves at least 12 units of margin in total and centres the repeats; for w = 200,
        // periods = floor(176 / 12) = 14 and start = (200 - 168) / 2 = 16.
        int periods = Mathf.FloorToInt((w - 24f) / Period);
        if (sprite == null || periods <= 0)
            return;
        float start = (w - periods * Period) * 0.5f;
        Run(sprite, "Shadow", new Color(0f, 0f, 0f, 0.45f), start, periods, 3.5f);

        int at = 0;
        while (at < periods)
        {
            // Each repeat maps to band at * tabs / periods, and the inner loop extends the run
            // while the next repeat maps to the same band; with 2 tabs and 14 repeats, repeats 0–6
            // form band 0 and 7–13 form band 1.
            int band = Mathf.Min(tabs - 1, at * tabs / periods);
            int length = 1;
            while (at + length < periods && Mathf.Min(tabs - 1, (at + length) * tabs / periods) == band)
                length++;
            // Without creator tabs, the second band takes the colour of tab 7.
            int tab = creator ? band : band == 0 ? 0 : 7;
            Run(sprite, "Band" + tab, GUIHelper.TabIdentity[tab].Item1, start + at * Period, length, StitchDrop);
            at += length;
        }
    }

    /// <summary>
    /// Places one sliced run anchored at the blanket's bottom-left, x units from the left and drop
    /// units below the bottom edge, with width periods × Period.
    /// </summary>
    void Run(Sprite sprite, string name, Color tex, float x, int periods, float drop)
    {
        var run = KitParts.Layer(_blanket, name, sprite, tex, true, false);
        run.type = Image.Type.Sliced;
        run.pixelsPerUnitMultiplier = KitAssets.FrameMultiplier;
        RectTransform rt = run.rectTransform;
        rt.anchorMax = rt.pivot = rt.anchorMin = Vector2.zero;
        rt.sizeDelta = new Vector2(FabricUI.S(periods * Period), FabricUI.S(StitchH));
        rt.anchoredPosition = new Vector2(FabricUI.S(x), -FabricUI.S(drop));
    }

    void LateUpdate()
    {
        // On a scale change, the tip is released before the old badge is destroyed; Build then
        // reloads auto-hide from config and restarts the position values at Home.
        if (!Mathf.Approximately(_builtScale, GUIHelper.Scale))
        {
            Tip(null);
            Destroy(_badge.gameObject);
            Build();
        }

        bool show = Plugin.ShowStatusOverlay && !WorldPickMode.Active && GiveWay.To == null;
        if (_badge.gameObject.activeSelf != show)
            _badge.gameObject.SetActive(show);
        if (!show)
        {
            Tip(null);
            return;
        }
        Refresh();

        float scale = GUIHelper.Scale;
        // Rects are in scaled pixels; dividing by scale gives the unscaled units KitDock and Place
        // work in.
        float w = _badge.rect.width / scale, h = _badge.rect.height / scale;
        Stitch(w, Plugin.Config.CreatorTabs);
        Place(w, h);

        Vector2 pointer = Input.mousePosition;
        // Screen y counts up from the bottom, so it is flipped to the top-down coordinates
        // KitDock.StageH uses.
        float mx = pointer.x / scale, my = (Screen.height - pointer.y) / scale;
        // Despite its name, bottom here holds the badge's top edge in top-down coordinates; the
        // cursor is near when it is within Near units right of the badge and below that edge minus
        // Near.
        float x = _x.Value, bottom = KitDock.StageH - _bottom.Value - h;
        bool near = mx <= x + w + Near && my >= bottom - Near;
        // Near or not auto-hiding: any pending tuck is cancelled and the badge slides out;
        // otherwise a tuck starts only after the cursor has stayed away for Grace seconds of
        // unscaled time.
        if (!_auto || near)
        {
            _tuckAt = -1f;
            _tuck.To(0f, Glide, KitEase.Out);
        }
        else if (_tuck.Target < 0.5f)
        {
            if (_tuckAt < 0f)
                _tuckAt = Time.unscaledTime + Grace;
            else if (Time.unscaledTime >= _tuckAt)
            {
                _tuckAt = -1f;
                _tuck.To(1f, Glide, KitEase.Out);
            }
        }

        // Tuck 0 keeps the placed x; tuck 1 moves the left edge to -(w + TuckClear); for w = 200
        // that is from 10 to -220.
        Vector2 to = new Vector2(Mathf.Lerp(x, -w - TuckClear, _tuck.Value) * scale, _bottom.Value * scale);
        if (_badge.anchoredPosition != to)
            _badge.anchoredPosition = to;

        // Interaction needs no dialog open, no panel being dragged or covering the pointer, and
        // the pointer inside the badge.
        bool usable = !KitDialog.Open && !CanvasPanelDragger.AnyDragging
                      && !CanvasPanelDragger.AnyCovers(pointer)
                      && RectTransformUtility.RectangleContainsScreenPoint(_badge, pointer);

        bool on = usable && RectTransformUtility.RectangleContainsScreenPoint(_eye, pointer);
        if (_eyeLit.gameObject.activeSelf != on)
            _eyeLit.gameObject.SetActive(on);
        _eyeIcon.color = on ? GUIHelper.ColText : GUIHelper.ColFaint;
        Tip(!usable ? null : on ? _eyeTip : _openTip);

        // Only a left press on the same frame counts; on the eye it toggles auto-hide, and
        // anywhere else on the badge it opens the pack manager.
        if (!usable || !Input.GetMouseButtonDown(0))
            return;
        if (on)
            ToggleAuto();
        else
            CanvasPackManager.Show();
    }

    /// <summary>
    /// Sits at the game frame's bottom-left corner. When open panels overlap that spot, it moves
    /// above them if there is room, otherwise to their right.
    /// </summary>
    void Place(float w, float h)
    {
        float stageH = KitDock.StageH;
        var (window, active) = KitDock.GameFrame(KitDock.StageW, stageH);
        float homeX = active.x + Home;
        // homeBottom is the distance from the stage's bottom up to the game window's bottom plus
        // the margin; the test rect is built in top-down coordinates.
        float homeBottom = stageH - window.yMax + Home;

        var rect = new Rect(homeX, stageH - homeBottom - h, w, h);
        CanvasPanelDragger.OpenRects(s_panels, null);
        float x = homeX, bottom = homeBottom;
        float above = float.MaxValue, right = 0f;
        bool overlapped = false;
        foreach (var panel in s_panels)
        {
            if (!panel.Overlaps(rect))
                continue;
            overlapped = true;
            above = Mathf.Min(above, panel.y);
            right = Mathf.Max(right, panel.xMax);
        }
        if (overlapped)
        {
            // The badge can sit 26 units above the highest overlapping panel; for stageH 1080,
            // panel top 700 and h 50, over = 674, 674 - 50 ≥ 230, so bottom = 406; with less room
            // it goes 12 units right of the rightmost overlapping panel.
            float over = above - 14f - Period;
            if (over - h >= 230f)
                bottom = stageH - over;
            else
                x = right + Period;
        }

        // Retargeting only on change keeps the glide from restarting every frame.
        if (!Mathf.Approximately(_x.Target, x))
            _x.To(x, Glide, KitEase.Out);
        if (!Mathf.Approximately(_bottom.Target, bottom))
            _bottom.To(bottom, Glide, KitEase.Out);
    }

    void Refresh()
    {
        int disabledHere = 0;
        var allPacks = PackManager.AllPacks;
        for (int i = 0; i < allPacks.Count; i++)
        {
            if (!allPacks[i].IsEnabled)
                ++disabledHere;
        }
        int packs = allPacks.Count - disabledHere;
        int covered = ConflictTracker.Total;
        // Loc.Generation changing means the language changed, so every label is rewritten even if
        // its count did not.
        bool locChanged = Loc.Generation != _locSeen;

        if (packs != _packsSeen || locChanged)
            _packs.text = string.Format(
                (packs == 1 ? Loc.T("{0} pack") : Loc.T("{0} packs")), packs);
        if (covered != _coveredSeen || locChanged)
        {
            // Hidden while nothing is covered.
            _coveredRow.SetActive(covered > 0);
            _covered.text = string.Format(Loc.T("{0} covered"), covered);
        }
        if (locChanged)
            PaintEye();
        _packsSeen = packs; _coveredSeen = covered; _locSeen = Loc.Generation;

        string scene = GUIHelper.ActiveSceneName;
        if (scene == _sceneSeen && !locChanged)
            return;
        _sceneSeen = scene;

        string name = string.IsNullOrEmpty(scene) ? Loc.T("(no scene)") : scene;
        // The scene name is fitted to MaxW - EyeW - 29 = 379 unscaled units.
        KitText.Fit(_sub, name, FabricUI.S(MaxW - EyeW - 29f));
    }

    /// <summary>
    /// The hover text: loaded sprites and cached clips, plus the atlas render textures and their
    /// memory when there are any.
    /// </summary>
    static string Counts()
    {
        // Atlas memory is shown in whole MB, truncated; 3,500,000 bytes shows as 3.
        string text = string.Format(Loc.T("{0} sprites"), SpriteLoader.LoadedSpriteCount)
                      + "  ·  " + string.Format(Loc.T("{0} clips"), AudioHandler.CachedClipCount);
        int rts = SpriteLoader.AtlasRTCount;
        if (rts > 0)
            text += $"\n{string.Format((rts == 1 ? Loc.T("{0} atlas RT ~{1} MB") : Loc.T("{0} atlas RTs ~{1} MB")), rts, (int)(SpriteLoader.AtlasVramBytes / 1048576L))}";
        return text;
    }

    /// <summary>
    /// Exits the previously shown tip before entering the new one; null just clears it, and the
    /// open tip's text is recomputed each time it is entered.
    /// </summary>
    void Tip(KitTip tip)
    {
        if (tip == _tipShown)
            return;
        if (_tipShown != null)
            KitTooltipLayer.Exit(_tipShown);
        _tipShown = tip;
        if (tip == null)
            return;
        if (tip == _openTip)
            tip.Text = Counts();
        KitTooltipLayer.Enter(tip);
    }

    /// <summary>
    /// Persists the choice to config when it exists and drops the tip, so the eye's updated text
    /// shows on the next hover.
    /// </summary>
    void ToggleAuto()
    {
        _auto = !_auto;
        if (Plugin.Config != null)
            Plugin.Config.StatusBadgeAutoHide = _auto;
        PaintEye();
        Tip(null);
    }

    void PaintEye()
    {
        _eyeIcon.sprite = KitAssets.PanelIcon(_auto ? "eye-off" : "eye");
        _eyeTip.Text = _auto ? Loc.T("Keep it shown")
            : Loc.T("Hide until the cursor comes near the corner");
    }

    /// <summary>
    /// Releases the tooltip so it does not stay up once the badge is disabled.
    /// </summary>
    void OnDisable() => Tip(null);

    static readonly Color Cloth = new(0.149f, 0.110f, 0.090f, 0.94f);
    static readonly Color ClothEdge = new(0.29f, 0.227f, 0.192f, 1f);
    static readonly Color Thread = new(0.867f, 0.847f, 0.816f, 0.45f);

    static readonly List<Rect> s_panels = new();
}
