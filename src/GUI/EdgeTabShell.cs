using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Stitchwork.GUI.Kit;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI;

/// <summary>
/// The edge tab row: tabs pulled down from the screen's top edge, each with a lamp under it. They open the pack manager,
/// the Dev Hub panels and settings (<see cref="DevHub.ToggleAt"/>, <see cref="SettingsWindow.Toggle"/>,
/// <c>CanvasPackManager.Toggle</c>).
///
/// The tabs reveal when the cursor nears the top edge or one of their windows is open. They tuck away once nothing has
/// wanted them for a short while. A tab with pending actions peeks down with a blinking lamp.
///
/// With CREATOR TABS off, the creator tabs tuck and the packs tab slides to its own slot. The tabs live on a canvas of
/// their own, which is rebuilt when the UI scale or the compact layout changes.
/// </summary>
internal static class EdgeTabShell
{
    // --- geometry, in base pixels (scaled through FabricUI.S) ---
    private const float BoxW = 128f;            // one tab's full width
    private const float BoxH = 96f;             // its height; the visual shape is pinned to the screen's top edge
    private const float VisInset = 4f;          // the shape's distance from each side of its slot
    private const float VisW = 120f;            // the surface's width at full size (VisualW is the current one)
    private const float VisH = 104f;            // and its depth
    private const float VisTop = 24f;           // how far the visual rises above the screen's top edge at rest
    private const float PlateH = 78f;           // plate height
    private const float HemH = 26f;             // total hem verticals
    private const float HemRadius = 10f;        // corner radius
    private const float VialW = 44f;            // the lamp
    private const float VialH = 9f;
    private const float VialBottom = 5f;        // its base, up from the visual's bottom
    private const float VialRadius = 4f;
    private const float IconSize = 20f;         // 20px glyph, centred
    private const float IconTop = 29f;          // icon top edge, measured down from the visual top
    private const float ContentGap = 3f;
    private const float LabelMaxW = VisW - 16f; // the widest a label may be fitted to
    private const float KeyRight = 113f;        // key cap's right edge, measured from the visual's left edge
    private const float KeyTop = 30f;           // key cap's top, opposite the icon band
    private const float KeyH = 18f;
    private const float CentreGap = 80f;        // between the tabs and the dev tab's left edge
    private const float RevealBand = 40f;       // the cursor reveals the strip when it reaches this close to the top edge
    private const float ExitBand = RevealBand * 3f;  // a revealed strip hides once outside this and unwanted for the grace
    private const float HideGrace = 0.4f;       // hide once nothing has wanted the strip (and the cursor has left the top) for this long
    private const float DropHidden = -84f;      // pulled down off the visible canvas
    private const float DropHover = 4f;
    private const float DropSelected = 12f;
    private const float DropPending = -56f;     // part-pulled: the tab waits below the plank rather than hiding whenever the pointer is away
    private const float BlinkCycle = 2.4f;      // one pending lamp's blink cycle
    private const float NarrowBoxW = 80f;       // the compacted tabs' box
    private const float NarrowVisW = 72f;       //                     and surface
    private const float NarrowFromRight = 98f;  // the settings tab's slot, measured from the frame's right edge
    private const float NarrowIconSize = 24f;   // the single icon, bigger once the label is gone
    private const float NarrowIconTop = 27.5f;  // the single icon's top
    private const float NarrowKeyTop = 55f;     // the compacted key cap's top, under the icon
    private const float TuckSeconds = 0.12f;    // tucking and settling time
    private const float SlideSeconds = 0.42f;   // a tab travelling along its row — slower than the pull-down tuck, so the eye can follow it

    // --- state ---
    private static Tab _pressed;                // the tab the button went down on; cleared once the cursor leaves it or the button is up
    private static GameObject _strip;           // the overlay canvas root; deactivated (with every tab tucked) while hidden
    private static float _builtScale = -1f;     // what _tabs was built for
    private static bool _builtCompact;          // and at what width
    private static Tab _tipFor;                 // the tab whose tooltip is open, if any
    private static int _tipGeneration;          // ...and the pending actions' generation when it was built, for a change while open
    private static bool _refreshed;             // the labels, key legends and colours match the current Loc language and config
    private static int _labelsGen = -1;         // ...and for which Loc.Generation
    private static bool _subscribed;            // one binding subscription per process; ConfigFile's event outlives a rebuild
    private static bool _creatorLaidOut;        // whether the creator tabs currently occupy their slots
    private static Move _move;                  // a transition in flight: a tab tucking, or the row travelling between its two lengths
    private static float _hideAt = -1f;         // Time.unscaledTime when hiding becomes allowed; -1 while something wants the strip
    private static readonly KitEase SlideEase = new(.3f, 0f, .2f, 1f);  // out, gently: there is nothing to push, it just settles

    /// <summary>The tabs' order is their slots', left to right.</summary>
    internal static readonly string[] Stitches =
        ["running", "back", "cross", "double", "whip", "seed", "catch"];

    private static readonly Color LabelRest = new(.725f, .722f, .761f);  // #B9B8C2 idle
    private static readonly Color PlateEdge = new(.2f, .2f, .22f);
    private static readonly List<Tab> _tabs = [];

    private enum Move
    {
        None,
        Tucking,
        SlidingOut,
        SlidingHome,
    }

    /// <summary>Positions a tab's visual from its pull-down and press scale.</summary>
    private static void PlaceVisual(Tab t)
    {
        // The visual's pivot is its top-left corner, so a press scale below 1 would shrink it
        // toward the left. Shifting it by half the lost width keeps it centred: at 0.95 on a
        // 120-wide visual that is 3 px, so the inset becomes 7.
        float scale = t.Press != null ? t.Press.Value : 1f;
        t.Visual.localScale = new Vector3(scale, scale, 1f);
        // Y is measured up from the screen's top edge, with the visual's top at VisTop minus Drop.
        // At Drop 0 the 104-deep visual hangs 80 px below the edge, and at DropSelected (12) it
        // hangs 92. At DropPending (-56) only its bottom 24 px show, enough for the lamp and the
        // stitch. At DropHidden (-84) its bottom sits 4 px above the edge.
        t.Visual.anchoredPosition = new Vector2(
            FabricUI.S(VisInset + (1f - scale) * t.VisW * .5f),
            FabricUI.S(VisTop) - FabricUI.S(t.Drop != null ? t.Drop.Value : DropHidden));
    }

    /// <summary>Compacted tabs at the smallest scale or in a frame too narrow for the full-size row.</summary>
    private static bool Compact => GUIHelper.AtMinScale || HalfWidth() * 2f < 1172f;

    /// <summary>Whether the tabs need building again: none yet, or built for another scale or width.</summary>
    private static bool Stale =>
        _strip == null || !Mathf.Approximately(_builtScale, GUIHelper.Scale) || _builtCompact != Compact;

    /// <summary>One cluster slot's width in the current build.</summary>
    private static float TabW => _builtCompact ? NarrowBoxW : BoxW;

    // --- the canvas ---

    /// <summary>Set the instant the cursor reaches the screen's top edge, so a hide in flight cancels on the frame the strip shows again.</summary>
    public static bool Revealed { get; private set; }

    /// <summary>One tab's stitch sprite, set to repeat, and its tile size in screen pixels: a third of the sprite's rect.</summary>
    internal static Sprite TabStitch(int tab, out Vector2 tile)
    {
        var sprite = tab >= 0 && tab < Stitches.Length ? KitAssets.Stitch(Stitches[tab]) : null;
        if (sprite == null) { tile = Vector2.zero; return null; }
        // This sets the wrap mode on the sprite's texture itself, so every user of that texture
        // now samples it as Repeat.
        sprite.texture.wrapMode = TextureWrapMode.Repeat;
        // For example, a 48×24 sprite rect gives a 16×8 base-pixel tile, which S then scales to
        // screen pixels.
        tile = new Vector2(FabricUI.S(sprite.rect.width / 3f), FabricUI.S(sprite.rect.height / 3f));
        return sprite;
    }

    internal static void Tick()
    {
        PendingActions.Tick();
        var cfg = Plugin.Config;
        // Off while the tabs are switched off, a scene is traversed, another surface has given way or a world pick runs.
        if (cfg is null || !cfg.PullTabs || Handlers.SceneTraverser.IsTraversing || GiveWay.To is not null || WorldPickMode.Active)
        {
            // While switched off, the CREATOR TABS state is applied without animation and every
            // tab tucks with no peeking. Rest reads cfg only when peeking, so a null config is
            // fine here.
            if (Revealed) Hide();
            if (cfg is not null) Layout(cfg, false);
            Rest(cfg, false);
            DeactivateWhenHidden();
            return;
        }

        // The pointer, from the top of the screen.
        var mouse = Input.mousePosition;
        // The bounds are inclusive. A cursor outside the window neither reveals the strip, nor
        // hovers a tab, nor holds it open.
        bool overScreen = mouse.x >= 0 && mouse.y >= 0 && mouse.x <= Screen.width && mouse.y <= Screen.height;
        float fromTop = Screen.height - mouse.y;

        // Reveal with one of the tabs' windows open, or with the cursor at the top edge.
        if (!Revealed)
        {
            // The reveal band (40) is narrower than the band that keeps the strip (120, ExitBand),
            // so the strip does not flicker as the cursor hovers near the reveal line.
            if (Plugin.ShowDevHub || CanvasPackManager.IsVisible || SettingsWindow.IsVisible
                || overScreen && fromTop <= FabricUI.S(RevealBand))
                Reveal();
            else
            {
                Layout(cfg, false);
                Rest(cfg, true);
                DeactivateWhenHidden();
                return;
            }
        }

        // Rebuild before layout.
        if (Stale) { Build(cfg); RefreshTabs(); _strip.SetActive(true); }
        // Layout must follow any rebuild: it reads _tabs and the slots of the current build, and
        // Build resets _move.
        Layout(cfg, !KitTween.ReducedMotion);

        // A language change bumps Loc.Generation, and a keybind change clears _refreshed through
        // the SettingChanged handler.
        if (!_refreshed || _labelsGen != Loc.Generation) RefreshTabs();

        // What the cursor rests on, unless a dragged panel covers it.
        Tab hover = null;
        // Mouse and screen values are in screen pixels. HitTest scales the base-pixel geometry to
        // match.
        if (overScreen && !CanvasPanelDragger.AnyCovers(mouse))
            hover = HitTest(mouse.x, fromTop);

        // The tabs go when nothing has wanted them for a short while: no window of theirs open, no tab hovered and the
        // cursor out of the top band.
        if (Plugin.ShowDevHub || CanvasPackManager.IsVisible || SettingsWindow.IsVisible || hover is not null || (overScreen && fromTop <= FabricUI.S(ExitBand)))
            _hideAt = -1;
        else if (_hideAt < 0)
            _hideAt = Time.unscaledTime + HideGrace;
        else if (Time.unscaledTime >= _hideAt)
        {
            // The return skips presses, tooltips and targets this frame. From the next tick on,
            // Revealed is false, and Rest tucks the tabs unless the cursor reveals them again.
            Hide();
            return;
        }

        // A tab acts on the button going down, not on release. _pressed only drives the press
        // scale below.
        if (hover is not null && Input.GetMouseButtonDown(0))
        {
            _pressed = hover;
            Activate(hover);
        }
        // Sliding off the held tab releases the press, so the scale springs back even with the
        // button still down.
        if (_pressed is not null && (!ReferenceEquals(_pressed, hover) || !Input.GetMouseButton(0)))
            _pressed = null;

        // This runs every tick with the hovered tab (or null), so moving between tabs closes one
        // tooltip and opens the next.
        TipFor(hover);

        // Targets.
        foreach (var tab in _tabs)
        {
            if (!tab.Shown) continue;

            bool selected = IsSelected(tab);
            bool hovered = ReferenceEquals(tab, hover);

            // A revealed tab is fully pulled, so it is never in the peeking state.
            tab.Peek = false;
            // Selected beats hovered, which beats rest. Rest here is Drop 0, the full pull, not
            // hidden.
            tab.Drop.To(selected ? DropSelected : hovered ? DropHover : 0, selected ? TuckSeconds : hovered ? .09f : .15f, KitEase.Out);
            // A selected tab keeps its steady lit lamp even with actions pending, and only
            // unselected tabs blink.
            if (!selected && PendingActions.Any(tab.Id))
                // A pending action blinks the lamp, brighter while hovered.
                Blink(tab, hovered);
            else
            {
                tab.Halo.To(selected ? 1 : hovered ? .45f : 0, .15f, KitEase.Out);
                tab.Core.To(selected ? 1 : hovered ? .2f : 0, .15f, KitEase.Out);
            }
            tab.Lit.To(selected || hovered ? 1 : 0, .09f, KitEase.Out);
            // The under-edge shadow shows on every revealed tab. Rest fades it out for tabs that
            // are not peeking.
            tab.Edge.To(1, .15f, KitEase.Out);
            bool pressing = ReferenceEquals(tab, _pressed) && !KitTween.ReducedMotion;
            // With reduced motion the press scale stays at 1.
            tab.Press.To(pressing ? .95f : 1, pressing ? .06f : TuckSeconds, KitEase.Out);
        }
    }

    /// <summary>Nothing wants the strip: every tab tucked — unless a pending action holds a tab part-pulled, in which case
    /// that tab waits on the plank, a blinking lamp for what it is asking.</summary>
    private static void Rest(StitchworkConfig cfg, bool peek)
    {
        bool any = false;
        // The scan stops at the first tab with pending actions. A creator tab counts only while
        // CREATOR TABS is on, because otherwise it is not shown and could not peek.
        if (peek)
            for (int id = 0; id <= 7 && !any; id++)
                any = PendingActions.Any(id) && (!IsCreatorTab(id) || cfg.CreatorTabs);
        // Built here, so a peeking tab has something to show.
        if (any)
        {
            if (Stale) Build(cfg);
            if (!_refreshed) RefreshTabs();
            if (!_strip.activeSelf) _strip.SetActive(true);
        }
        // No press survives a tuck, so a tab does not come back squeezed.
        _pressed = null;
        foreach (var tab in _tabs)
        {
            // Only a shown tab with its own pending actions peeks. All others tuck fully, even
            // when another tab is peeking.
            tab.Peek = any && tab.Shown && PendingActions.Any(tab.Id);
            tab.Press.To(1, TuckSeconds, KitEase.Out);
            tab.Drop.To(tab.Peek ? DropPending : DropHidden, TuckSeconds, KitEase.Out);
            tab.Edge.To(tab.Peek ? 1 : 0, TuckSeconds, KitEase.Out);
            tab.Lit.To(0, TuckSeconds, KitEase.Out);
            if (tab.Peek) Blink(tab, false);
            else { tab.Halo.To(0, TuckSeconds, KitEase.Out); tab.Core.To(0, TuckSeconds, KitEase.Out); }
        }
    }

    /// <summary>The pending lamp's blink: halo and core follow the blink curve, brighter while the cursor is on the tab;
    /// with reduced motion, a steady glow.</summary>
    private static void Blink(Tab t, bool hover)
    {
        if (KitTween.ReducedMotion)
        {
            t.Halo.Snap(.7f);
            t.Core.Snap(.35f);
            return;
        }
        // The lamp is snapped each frame rather than tweened, so it follows the blink curve
        // exactly.
        float p = BlinkLevel();
        t.Halo.Snap(hover ? Mathf.Lerp(.45f, .85f, p) : Mathf.Lerp(.12f, .8f, p));
        t.Core.Snap(hover ? Mathf.Lerp(.2f, .55f, p) : Mathf.Lerp(0, .5f, p));
    }

    /// <summary>The blink curve: 0 off, 1 full; up over the first 17% of the cycle, held, down by 62%, then off until it turns over.</summary>
    private static float BlinkLevel()
    {
        // With the 2.4 s cycle, the lamp rises until 0.408 s, holds until 0.888 s, falls until
        // 1.488 s, and stays off for the remaining 0.912 s.
        float c = Time.unscaledTime % BlinkCycle / BlinkCycle;
        if (c < .17f) return KitEase.InOut.Eval(c / .17f);
        if (c < .37f) return 1;
        if (c < .62f) return 1 - KitEase.InOut.Eval((c - .37f) / .25f);
        return 0;
    }

    /// <summary>Opens, moves or closes the hovered tab's tooltip.</summary>
    private static void TipFor(Tab hover)
    {
        // A tab gets a tooltip when narrowed, when its label had to be shortened to fit, or when actions are pending.
        bool fit = hover is not null && hover.Label != null && hover.Label.text != Loc.T(LabelKey(hover.Id));
        // The label counts as shortened when the text Fit left on it differs from the full
        // localised label.
        Tab next = hover is not null && (hover.Narrow || fit || PendingActions.Any(hover.Id))
            ? hover : null;
        // For the same tab the tooltip stays open and is rebuilt only when the pending actions'
        // generation has moved on.
        if (ReferenceEquals(next, _tipFor))
        {
            // The pending actions changed while the tip is open: rebuild it.
            if (next is not null && _tipGeneration != PendingActions.Generation)
            {
                SetTip(next);
                Kit.KitTooltipLayer.Rebuild(next.Tip);
            }
            return;
        }
        // The previous tab's tooltip is exited before the next is entered, so only one is open
        // through the layer at a time.
        if (_tipFor is not null) Kit.KitTooltipLayer.Exit(_tipFor.Tip);
        _tipFor = next;
        if (next is null) return;
        SetTip(next);
        Kit.KitTooltipLayer.Enter(next.Tip);
    }

    private static void SetTip(Tab t)
    {
        // The pending items, or with none, the tab's own name.
        var items = PendingActions.For(t.Id);
        var roles = new KitTipItem[items.Count];
        for (int i = 0; i < roles.Length; i++) roles[i] = new KitTipItem(items[i].Title, items[i].Why);
        // With no pending items the tooltip shows the tab's name, with one it shows the singular
        // line, and with more it shows the count.
        t.Tip.Text = roles.Length == 0 ? Loc.T(LabelKey(t.Id))
            : roles.Length == 1 ? Loc.T("A decision waits") : string.Format(Loc.T("{0} decisions wait"), roles.Length);
        t.Tip.Items = roles;
        _tipGeneration = PendingActions.Generation;
    }

    private static void Reveal()
    {
        if (Stale) Build(Plugin.Config);
        RefreshTabs();
        _strip.SetActive(true);
        _hideAt = -1;
        Revealed = true;
    }

    private static void Hide()
    {
        Revealed = false;
        _hideAt = -1;
        // Closing the tooltip here, rather than in Rest, means it goes on the same tick the strip
        // hides.
        TipFor(null);
        // Rest tucks the tabs on the following ticks.
    }

    /// <summary>Deactivates the strip once it is hidden and the last tuck-away has played.</summary>
    private static void DeactivateWhenHidden()
    {
        if (_strip == null || !_strip.activeSelf) return;
        // The strip stays active while any tab peeks or a Drop or Edge tween is still running, so
        // the tuck plays out before the canvas goes.
        foreach (var tab in _tabs) if (tab.Peek || tab.Drop.Moving || tab.Edge.Moving) return;
        _strip.SetActive(false);
    }

    /// <summary>The tabs that appear and go with CREATOR TABS: all but packs and settings.</summary>
    private static bool IsCreatorTab(int id) => id != 0 && id != 7;

    private static float HalfWidth()
    {
        // This is half the game frame's width. Slot positions are measured from the frame's
        // middle.
        var (_, frame) = KitDock.GameFrame(KitDock.StageW, KitDock.StageH);
        return frame.width * .5f;
    }

    /// <summary>The settings tab's place, NarrowFromRight in from the frame's right edge.</summary>
    private static float SettingsLeft() => HalfWidth() - NarrowFromRight;

    /// <summary>How far left the cluster moves so that its six slots end before the settings tab.</summary>
    private static float ClusterShift() =>
        Mathf.Max(0, CentreGap + 6 * TabW - SettingsLeft());

    /// <summary>A cluster tab's slot, counted from CentreGap right of the middle, less the cluster's shift.</summary>
    private static float ClusterLeft(int id) => CentreGap - ClusterShift() + (id - 1) * TabW;

    /// <summary>The packs tab's own place: with CREATOR TABS on, left of the cluster (but not past the frame's left edge);
    /// with it off, in the last cluster slot.</summary>
    private static float PacksLeft(bool creator) =>
        creator ? Mathf.Max(-HalfWidth(), -80 - TabW - ClusterShift())
                : ClusterLeft(6);

    /// <summary>Pulls the row's tabs to this frame's slots and runs the CREATOR TABS transition: animated with
    /// <paramref name="animate"/>, otherwise snapped.</summary>
    private static void Layout(StitchworkConfig cfg, bool animate)
    {
        // Until the first build there is nothing to lay out.
        if (_tabs.Count == 0) return;
        var packs = _tabs[0];
        var settings = _tabs[^1];
        float settingsX = SettingsLeft();
        // Settings and the creator tabs are snapped to their slots on every call, so they follow a
        // frame resize at once. Only the packs tab animates.
        if (!Mathf.Approximately(settings.Slide.Value, settingsX)) settings.Slide.Snap(settingsX);
        foreach (var t in _tabs)
            if (IsCreatorTab(t.Id) && !Mathf.Approximately(t.Slide.Value, ClusterLeft(t.Id)))
                t.Slide.Snap(ClusterLeft(t.Id));
        // Without animation, a move still in flight is landed immediately.
        if (!animate && _move != Move.None) Finish();

        switch (_move)
        {
            // The packs tab does not move until every creator tab has finished tucking.
            case Move.Tucking:
                foreach (var t in _tabs)
                    if (IsCreatorTab(t.Id) && t.Drop.Moving) return;
                // Once the creator tabs have tucked, they go and the packs tab slides to its own slot.
                foreach (var t in _tabs)
                    if (IsCreatorTab(t.Id)) t.Box.SetActive(false);
                // Creator boxes are deactivated before packs slides into the last cluster slot, so
                // it never passes over a visible tab.
                packs.Slide.To(PacksLeft(false), SlideSeconds, SlideEase);
                _move = Move.SlidingOut;
                break;
            case Move.SlidingOut or Move.SlidingHome:
                if (!packs.Slide.Moving) Finish();
                break;
            default:
                // The packs tab follows its slot when the frame changes.
                if (cfg.CreatorTabs == _creatorLaidOut)
                {
                    // Between moves, packs keeps to its slot for the current state. A running
                    // slide is left alone.
                    float belongs = PacksLeft(_creatorLaidOut);
                    if (!packs.Slide.Moving && !Mathf.Approximately(packs.Slide.Value, belongs)) packs.Slide.Snap(belongs);
                    break;
                }
                // Without animation, the new CREATOR TABS state lands at once. Creator tabs are
                // shown or hidden and left at DropHidden, so a shown one pulls down on the next
                // targets pass.
                if (animate is not true) { _creatorLaidOut = cfg.CreatorTabs; packs.Slide.Snap(PacksLeft(_creatorLaidOut)); foreach (var t in _tabs) if (IsCreatorTab(t.Id)) { t.Shown = _creatorLaidOut; t.Box.SetActive(_creatorLaidOut); t.Drop.Snap(DropHidden); } break; }
                // Turning the tabs off takes two stages: they tuck first, then packs slides. They
                // stop counting as shown immediately, so they take no hover or clicks while
                // tucking.
                if (!cfg.CreatorTabs)
                {
                    _move = Move.Tucking;
                    foreach (var t in _tabs)
                        if (IsCreatorTab(t.Id)) { t.Shown = false; t.Drop.To(DropHidden, TuckSeconds, KitEase.Out); }
                }
                else
                {
                    // Turning them on slides packs home first. The creator tabs only return in
                    // Finish, once that slide has stopped.
                    _move = Move.SlidingHome;
                    packs.Slide.To(PacksLeft(true), SlideSeconds, SlideEase);
                }
                break;
        }
    }

    /// <summary>A slide that ran to the end: land where the state says, and settle between moves.</summary>
    private static void Finish()
    {
        var packs = _tabs[0];
        // This is true only when the move was SlidingHome, which brings the creator tabs back.
        // Tucking and SlidingOut land with them hidden and packs in the last cluster slot.
        bool creatorOff = _move == Move.SlidingHome;
        packs.Slide.Snap(PacksLeft(creatorOff));
        foreach (var t in _tabs)
            if (IsCreatorTab(t.Id)) { t.Shown = creatorOff; t.Box.SetActive(creatorOff); t.Drop.Snap(DropHidden); }
        _creatorLaidOut = creatorOff;
        _move = Move.None;
    }

    /// <summary>Whether the tab's window is the open one: Dev Hub counts on exactly that tab.</summary>
    private static bool IsSelected(Tab t) => t.Id switch
    {
        0 => CanvasPackManager.IsVisible,
        7 => SettingsWindow.IsVisible,
        _ => Plugin.ShowDevHub && Plugin.DevHubTab == t.Id - 1,
    };

    private static void Activate(Tab t)
    {
        switch (t.Id)
        {
            case 0: CanvasPackManager.Toggle(); break;
            case 7: SettingsWindow.Toggle(); break;
            default: DevHub.ToggleAt(t.Id - 1); break;
        }
    }

    /// <summary>Which shown tab the cursor is on, within the tabs' height from the top edge.</summary>
    private static Tab HitTest(float x, float fromTop)
    {
        // Vertically, a tab is hit anywhere within its box height from the top edge, whatever its
        // current drop.
        if (fromTop > FabricUI.S(BoxH)) return null;
        float mid = Screen.width * .5f;
        foreach (var t in _tabs)
        {
            if (!t.Shown) continue;
            // Left is written by the Slide setter, so a tab's hit area travels with it mid-slide.
            float left = mid + FabricUI.S(t.Left);
            // The interval is half-open, so on a shared edge only one slot matches, and the first
            // tab in list order wins.
            if (x >= left && x < left + FabricUI.S(t.BoxW)) return t;
        }
        return null;
    }

    /// <summary>Syncs the labels, key legends and colours to the current language and config.</summary>
    private static void RefreshTabs()
    {
        var cfg = Plugin.Config;
        // This is marked done before the loop, so a keybind change during a refresh is not caught
        // until the next one.
        _refreshed = true;
        _labelsGen = Loc.Generation;
        foreach (var t in _tabs)
        {
            if (t.Label != null) KitText.Fit(t.Label, Loc.T(LabelKey(t.Id)), FabricUI.S(LabelMaxW));
            // Tab 6 falls to the default arm: the performance key here, and "Utilities" in
            // LabelKey.
            var legend = KitKeys.Legend(t.Id switch
            {
                0 => cfg.ShowPackManagerKey,
                1 => cfg.DevHubDashboardKey,
                2 => cfg.DevHubGraphicsKey,
                3 => cfg.DevHubTextKey,
                4 => cfg.DevHubVideoKey,
                5 => cfg.DevHubAudioKey,
                7 => cfg.ShowSettingsKey,
                _ => cfg.DevHubPerformanceKey,
            });
            // A tab with no legend hides its whole key cap. Its old text and glyph are left in
            // place but are not shown.
            t.KeyCap.SetActive(legend is not null);
            if (legend is { } k)
            {
                bool glyph = k.Glyph != null && KitAssets.ButtonIcon(k.Glyph) != null;
                t.KeyGlyph.gameObject.SetActive(glyph);
                if (glyph) t.KeyGlyph.sprite = KitAssets.ButtonIcon(k.Glyph);
                // A glyph shows its badge text only when it has one, and without a glyph the plain
                // key text is used.
                t.Key.gameObject.SetActive(!glyph || k.Badge != null);
                t.Key.text = glyph ? (k.Badge ?? "") : k.Text;
                // Three letters (INS, DEL, END) get a smaller font and padding.
                bool small = !glyph && k.Text.Length >= 3;
                t.Key.fontSize = FabricUI.FontSize(small ? 11 : 13);
                int pad = FabricUI.SI(small ? 2f : 4f);
                t.KeyCap.GetComponent<HorizontalLayoutGroup>().padding =
                    new RectOffset(pad, pad, 0, 0);
            }
        }
    }

    /// <summary>The localisation key of a tab's label, which also names the tab in its tooltip.</summary>
    private static string LabelKey(int id) => id switch
    {
        0 => "Packs", 1 => "Dashboard", 2 => "Graphics", 3 => "Text", 4 => "Video", 5 => "Audio", 7 => "Settings", _ => "Utilities",
    };

    private static void Build(StitchworkConfig cfg)
    {
        // _tabs is about to be repopulated; snap the old tabs' values idle first.
        foreach (var t in _tabs)
        {
            t.Drop.Snap(t.Drop.Target);
            t.Slide.Snap(t.Slide.Target);
            t.Halo.Snap(0); t.Core.Snap(0); t.Lit.Snap(0); t.Edge.Snap(0);
        }
        // Destroy takes effect at the end of the frame, so the old strip still exists while the
        // new one is made.
        if (_strip != null) UnityEngine.Object.Destroy(_strip);
        _tabs.Clear();
        _tipFor = null;
        _refreshed = false;
        _builtScale = GUIHelper.Scale;
        _builtCompact = Compact;
        // A change to the keybinds redoes the legends on the next refresh; the subscription is made once per process.
        if (!_subscribed)
        {
            // The handler is static and captures nothing, so it outlives every rebuild. It only
            // marks the legends stale, and the next Tick refreshes them.
            cfg.File.SettingChanged += static (_, e) => { if (e.ChangedSetting.Definition.Section == "Keybinds") _refreshed = false; };
            _subscribed = true;
        }

        // The root is the full canvas; the offsets on this frame are base pixels, scaled when anchored.
        _strip = new GameObject("EdgeTabShell", typeof(RectTransform));
        _strip.transform.SetParent(FabricUI.RootCanvas.transform, false);
        // As the root canvas's first child it draws beneath every other surface there.
        _strip.transform.SetAsFirstSibling();
        FabricUI.SetStretch(_strip.GetComponent<RectTransform>());
        _strip.AddComponent<Canvas>();  // Overlay: no GraphicRaycaster, so the surfaces still take their own clicks

        _creatorLaidOut = cfg.CreatorTabs;  // this build is what those tabs now reflect
        _move = Move.None;

        // _tabs is ordered by Id, and Layout and Finish rely on packs being first and settings
        // last.
        for (int i = 0; i <= 6; i++)
        {
            // The pack manager is the row's first tab, then the creator tabs in their cluster slots.
            var tab = BuildTab(i, i == 0 ? PacksLeft(_creatorLaidOut) : ClusterLeft(i), _builtCompact);
            tab.Shown = !IsCreatorTab(i) || _creatorLaidOut;
            tab.Box.SetActive(tab.Shown);
            _tabs.Add(tab);
        }
        // Settings is always built narrow, with icon and key cap but no label, whether or not the
        // row is compact.
        var settings = BuildTab(7, SettingsLeft(), true);  // the strip's right edge, whatever the row looks like
        settings.Shown = true;
        _tabs.Add(settings);
    }

    // --- building ------------------------------------------------------------------

    private sealed class Tab
    {
        public int Id;
        public float Left, BoxW, VisW;   // geometry in base pixels
        public bool Narrow;              // set before the icon layout below, which depends on it.
        /// <summary>The tab's horizontal position in the row — the left edge of its box, in base pixels from the screen's
        /// centre; a KitValue's setter moves the box itself.</summary>
        public KitValue Slide;
        public GameObject Box;
        public RectTransform Visual;
        public Text Label;          // null for a narrowed tab: just the glyph
        public Text Key;
        public Image KeyGlyph;      // a button key's shape; the Text stays for its label and separators
        public GameObject KeyCap;   // the key legend's parts; inactive with no legend
        public Image Icon;
        public Image HaloFill, HaloGlow, CoreFill;  // the lamp's fill, its glow, and its core
        public Image EdgeShadow;
        /// <summary>Each is a 0..1 value: the visual pose's pull-down, the lamp pair's lit state, the label and icon's colour
        /// share, the under-edge's opacity. The setters push them to the Images.</summary>
        public KitValue Drop, Halo, Core, Lit, Edge;
        public KitValue Press;
        public bool Shown;
        public bool Peek;                // peeking on the plank for a pending action
        public KitTip Tip;
    }

    /// <summary>Builds one tab: its box, the visual (plate, hem, stitch, lamp, icon, label), the key cap, the under-edge
    /// shadow and the motion values.</summary>
    private static Tab BuildTab(int id, float left, bool narrow)
    {
        var (lamp, fabric, hem) = GUIHelper.TabIdentity[id];
        // The tab keeps its own box and surface widths, so a rebuild at another width replaces
        // every tab together.
        var tab = new Tab { Id = id, Left = left, Narrow = narrow, BoxW = narrow ? NarrowBoxW : BoxW, VisW = narrow ? NarrowVisW : VisW };
        float visW = tab.VisW;
        // The plate sits 1 px in from each side of the visual.
        float plateW = visW - 2f;

        // The box hangs from the screen's top edge.
        tab.Box = new GameObject("Tab" + id, typeof(RectTransform));
        tab.Box.transform.SetParent(_strip.transform, false);
        var boxRT = tab.Box.GetComponent<RectTransform>();
        boxRT.anchorMin = boxRT.anchorMax = new Vector2(.5f, 1);
        boxRT.pivot = new Vector2(0, 1);
        boxRT.sizeDelta = new Vector2(FabricUI.S(tab.BoxW), FabricUI.S(BoxH));
        tab.Slide = new KitValue(left, x => { tab.Left = x; boxRT.anchoredPosition = new Vector2(FabricUI.S(x), 0); });
        tab.Tip = tab.Box.AddComponent<KitTip>();

        var visual = new GameObject("Visual", typeof(RectTransform));
        visual.transform.SetParent(tab.Box.transform, false);
        tab.Visual = visual.GetComponent<RectTransform>();
        tab.Visual.anchorMin = tab.Visual.anchorMax = tab.Visual.pivot = new Vector2(0, 1);
        tab.Visual.sizeDelta = new Vector2(FabricUI.S(visW), FabricUI.S(VisH));
        var content = visual.transform;

        float plateX = (visW - plateW) * .5f;
        // Plate, with 1px borders on its sides and bottom.
        Place(KitParts.Layer(content, "Plate", null, fabric), plateX, 0, plateW, PlateH);
        Place(KitParts.Layer(content, "PlateEdgeL", null, PlateEdge), plateX, 0, 1, PlateH);
        Place(KitParts.Layer(content, "PlateEdgeR", null, PlateEdge), plateX + plateW - 1, 0, 1, PlateH);
        Place(KitParts.Layer(content, "PlateEdgeB", null, PlateEdge), plateX, PlateH - 1, plateW, 1);
        // The rounded hem at the bottom, its shadow over the plate and a light lip.
        Place(KitParts.Layer(content, "HemRound", FabricUI.CreateRoundedSprite(FabricUI.SI(HemRadius), FabricUI.SI(32f)), hem), 0, 0, visW, IconSize, true);
        // This square block, from 10 to 26 above the bottom, covers the rounded upper corners, so
        // only the bottom ones stay round.
        Place(KitParts.Layer(content, "HemTop", null, hem), 0, HemRadius, visW, 16f, true);
        // A 2.5 px gradient darkens the plate's bottom just above the hem.
        Place(KitParts.Layer(content, "HemShadow", KitSprites.Gradient("tabHemShadow", new[] { (0f, new Color(0, 0, 0, 0)), (1f, new Color(0, 0, 0, .6f)) }), Color.white), 1, PlateH - 2.5f, visW - 2, 2.5f);
        Place(KitParts.Layer(content, "HemLip", null, new Color(1, 1, 1, .08f)), 0, PlateH, visW, 1);
        // The tab's stitch; a dashed tile stands in if the art didn't load.
        if (id < Stitches.Length)
        {
            var stitch = KitAssets.Stitch(Stitches[id]);
            var img = KitParts.Layer(content, "Stitch", stitch != null ? stitch : Kit.KitSprites.DashTile(FabricUI.SI(6), FabricUI.SI(4), FabricUI.SI(2)), new Color(GUIHelper.ColBone.r, GUIHelper.ColBone.g, GUIHelper.ColBone.b, .72f), false, false);
            // The stitch art is stretched as one image, while the dashed fallback is tiled across
            // the band.
            if (stitch != null) img.type = Image.Type.Simple; else img.type = Image.Type.Tiled;
            Place(img, 8, 16f, visW - 16, 6, true);
        }
        // The lamp: its slot, the glow, the fill and the core.
        var fill = FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(12f));
        // Later siblings draw on top, so the lamp's slot lies under the glow, the fill and then
        // the core.
        var slot = KitParts.Layer(content, "VialSlot", fill, Color.Lerp(GUIHelper.ColLampSlot, lamp, .2f));
        Place(slot, (visW - VialW) * .5f, VialBottom, VialW, VialH, true);
        FabricUI.AddBorder(slot.gameObject, new Color(1, 1, 1, .08f), 4, 1);
        tab.HaloGlow = KitParts.Layer(content, "HaloGlow", KitSprites.Glow(FabricUI.SI(19f)), Color.clear);
        // The glow is 62×27, which is 9 px beyond the 44×9 lamp on every side and centred on it.
        Place(tab.HaloGlow, (visW - VialW) * .5f - 9, -4, 62, 27, true);
        tab.HaloFill = KitParts.Layer(content, "HaloFill", fill, Color.clear);
        Place(tab.HaloFill, (visW - VialW) * .5f, VialBottom, VialW, VialH, true);
        tab.CoreFill = KitParts.Layer(content, "Core", fill, Color.clear);
        Place(tab.CoreFill, (visW - VialW) * .5f, VialBottom, VialW, VialH, true);

        float iconSz = narrow ? NarrowIconSize : IconSize;
        float iconY = narrow ? NarrowIconTop : IconTop;
        tab.Icon = KitParts.Layer(content, "Icon", KitAssets.TabIcon(id), Color.clear);
        tab.Icon.type = Image.Type.Simple;
        tab.Icon.preserveAspect = true;
        Place(tab.Icon, (visW - iconSz) * .5f, iconY, iconSz, iconSz);
        // An Image with no sprite draws a solid block in its colour, and Lit raises the icon's
        // alpha to 0.85 or more.
        if (tab.Icon.sprite == null) tab.Icon.enabled = false;

        if (!narrow)
        {
            var row = FabricUI.CreateHorizontalGroup(content, "Row", FabricUI.S(5f));
            var rowRT = row.GetComponent<RectTransform>();
            rowRT.pivot = new Vector2(.5f, 1); rowRT.anchorMin = rowRT.anchorMax = new Vector2(.5f, 1);
            rowRT.sizeDelta = new Vector2(FabricUI.S(plateW - DropSelected), FabricUI.S(IconSize));
            rowRT.anchoredPosition = new Vector2(0, -FabricUI.S(52));
            var grp = row.GetComponent<HorizontalLayoutGroup>();
            grp.childAlignment = TextAnchor.MiddleCenter;
            grp.childControlWidth = grp.childControlHeight = true;
            grp.childForceExpandWidth = grp.childForceExpandHeight = false;
            tab.Label = FabricUI.CreateText(row.transform, "Label", "", 16, LabelRest, TextAnchor.MiddleCenter).GetComponent<Text>();
        }
        // The key cap: top right beside the icon, or centred under it on a narrowed tab.
        tab.KeyCap = BuildKeyCap(content, out tab.Key, out tab.KeyGlyph);
        var capRT = tab.KeyCap.GetComponent<RectTransform>();
        // The wide layout anchors the cap's top-right corner, so KeyRight (113) sets its right
        // edge at visW − 7 for a 120-wide surface.
        capRT.pivot = narrow ? new Vector2(.5f, 1) : Vector2.one;
        capRT.anchorMin = capRT.anchorMax = narrow ? new Vector2(.5f, 1) : Vector2.one;
        capRT.sizeDelta = new Vector2(FabricUI.S(KeyH), FabricUI.S(KeyH));
        capRT.anchoredPosition = narrow
            ? new Vector2(0, -FabricUI.S(NarrowKeyTop))
            : new Vector2(-FabricUI.S(visW - KeyRight), -FabricUI.S(KeyTop));

        // The cap's width follows its content, so longer legends widen it leftward from the right
        // anchor.
        tab.KeyCap.AddComponent<ContentSizeFitter>().horizontalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Under the visual: a shadow fading down from the screen's top edge.
        tab.EdgeShadow = KitParts.Layer(tab.Box.transform, "EdgeShadow", KitSprites.Gradient("tabEdgeShadow", new[] { (0f, new Color(0, 0, 0, .55f)), (1f, new Color(0, 0, 0, 0)) }), Color.clear);
        // The shadow belongs to the box, not the visual, so it stays at the screen edge while the
        // visual drops.
        Place(tab.EdgeShadow, 4, 0, visW, 14f);

        // Tweened properties.
        var core = GUIHelper.ColLampCore;
        // Drop and Press both recompute the whole placement, so either changing keeps position and
        // scale consistent.
        tab.Drop = new KitValue(DropHidden, _ => PlaceVisual(tab));
        tab.Press = new KitValue(1f, _ => PlaceVisual(tab));
        tab.Halo = new KitValue(0, x =>
        {
            tab.HaloFill.color = new Color(lamp.r, lamp.g, lamp.b, .55f * x);
            tab.HaloGlow.color = new Color(lamp.r, lamp.g, lamp.b, .4f * x);
        });
        tab.Core = new KitValue(0, x => tab.CoreFill.color = new Color(core.r, core.g, core.b, .9f * x));
        tab.Lit = new KitValue(0, x =>
        {
            if (tab.Label != null) tab.Label.color = Color.Lerp(LabelRest, GUIHelper.ColText, x);
            // The icon rests at 0.85 alpha and goes fully opaque when lit.
            tab.Icon.color = new Color(lamp.r, lamp.g, lamp.b, Mathf.Lerp(.85f, 1, x));
        });
        tab.Edge = new KitValue(0, x => tab.EdgeShadow.color = new Color(1, 1, 1, x));
        return tab;
    }

    /// <summary>The key legend: a rounded cell with a border and a bottom edge, its glyph or text centred. Returns the cap;
    /// <see cref="RefreshTabs"/> fills it in.</summary>
    private static GameObject BuildKeyCap(Transform parent, out Text text, out Image glyph)
    {
        var key = GUIHelper.ColKey;
        var cap = new GameObject("KeyCap", typeof(RectTransform));
        cap.transform.SetParent(parent, false);
        var img = cap.AddComponent<Image>();
        img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(DropSelected));
        img.type = Image.Type.Sliced;
        img.color = new Color(key.r, key.g, key.b, .07f);
        img.raycastTarget = false;
        FabricUI.AddBorder(cap, GUIHelper.ColKeyLine, 4, 1);
        var lowEdge = KitParts.Layer(cap.transform, "BottomEdge", null, GUIHelper.ColKeyLine);
        var edgeRT = lowEdge.rectTransform;
        edgeRT.anchorMin = new Vector2(0, 0); edgeRT.anchorMax = new Vector2(1, 0); edgeRT.pivot = new Vector2(.5f, 0);
        edgeRT.offsetMin = new Vector2(FabricUI.S(2), FabricUI.S(1)); edgeRT.offsetMax = new Vector2(-FabricUI.S(2), FabricUI.S(2));
        FabricUI.AddLayout(lowEdge.gameObject, -1f, -1f, -1f, -1f, -1f, -1f, true);
        var layout = cap.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(FabricUI.SI(4), FabricUI.SI(4), 0, 0);
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;
        FabricUI.AddLayout(cap, -1f, FabricUI.S(KeyH), FabricUI.S(KeyH), FabricUI.S(KeyH), -1f, -1f, false);
        // This glyph is a hidden placeholder; RefreshTabs sets the real sprite and shows it when
        // the legend has one.
        glyph = KitParts.Icon(cap.transform, "mouse-left", key, DropSelected);
        glyph.gameObject.SetActive(false);
        text = FabricUI.CreateText(cap.transform, "Key", "", 13, key, TextAnchor.MiddleCenter).GetComponent<Text>();
        return cap;
    }

    // --- placement ------------------------------------------------------------------

    /// <summary>Sizes a layer (base pixels) and pins it to the visual's top or bottom edge (anchor and pivot set opposite).</summary>
    private static void Place(Image img, float x, float y, float w, float h, bool bottom = false)
    {
        var rt = img.rectTransform;
        // Bottom-pinned layers count y upward from the visual's bottom edge, and top-pinned layers
        // count y downward from its top.
        rt.anchorMin = rt.anchorMax = rt.pivot = bottom ? Vector2.zero : new Vector2(0, 1);
        rt.sizeDelta = new Vector2(FabricUI.S(w), FabricUI.S(h));
        rt.anchoredPosition = new Vector2(FabricUI.S(x), bottom ? FabricUI.S(y) : -FabricUI.S(y));
    }
}
