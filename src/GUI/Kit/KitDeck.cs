using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// An action key on the deck. It has a raised cap over a drop block and a recessed slot. Keys with a
/// lamp also have a lens whose filament stays on while the tool is latched, lit in the key's own colour
/// (StitchworkUI.jsx 541-634).
/// </summary>
public sealed class KitDeckKey : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, IPointerClickHandler
{
    private CanvasGroup _group;
    private RectTransform _cap, _drop;
    private Image _icon, _halo, _haloGlow, _filament, _legendGlow;
    private Outline _legendNear, _legendWide;
    private Shadow _setIn;
    private Color _light;
    private KitValue _lit;
    private const float IconCentre = 17f;
    private Text _word, _value;
    private bool _interactable = true;
    private bool _down;
    /// <summary>
    /// 0 means no flash. Otherwise it holds an unscaled-time deadline, so a flash still ends while
    /// timeScale is 0.
    /// </summary>
    private float _flashUntil;

    public Action Click;
    public bool Latched { get; private set; }

    public bool Interactable
    {
        get => _interactable;
        set
        {
            if (_interactable == value)
            {
                return;
            }
            _interactable = value;
            // Disabling drops a held press, but a latched or flashing cap stays down.
            _group.alpha = value ? 1f : 0.45f;   // the disabled opacity of every control
            if (!value)
            {
                _down = false;
                Place();
            }
        }
    }

    /// <summary>The parameters are the icon and the word. Next is the colour the key lights, which is
    /// clear for a key with no lamp. Last is an optional keycap (StitchworkUI.jsx 579-581).</summary>
    public static KitDeckKey Create(Transform deck, string icon, string word, Color light, string keycap)
    {
        var go = FabricUI.CreateVerticalGroup(deck, "Key", 7f, null);
        go.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.UpperCenter;
        FabricUI.AddLayout(go, 0, -1, 0, -1, 1, -1, false);

        var key = go.AddComponent<KitDeckKey>();
        key._group = go.AddComponent<CanvasGroup>();

        // --- the keycap slot: the 44 pixel recess plus the cap, whose base stays put as it depresses
        var slot = new GameObject("Slot", typeof(RectTransform));
        slot.transform.SetParent(go.transform, false);
        FabricUI.AddLayout(slot, -1, FabricUI.S(44), -1, FabricUI.S(44), -1, -1, false);
        slot.AddComponent<Image>().color = Color.clear;

        var soft = FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(10f));

        // the cap's soft drop, with the x:-6 y:50 geometry of .stitchframe-deck-keycap-shadow; drawn
        // under both the drop block and the cap so neither sits inside it
        var shadow = new GameObject("Soft", typeof(RectTransform));
        shadow.transform.SetParent(slot.transform, false);
        var pad = shadow.AddComponent<Image>();
        pad.sprite = KitSprites.SoftShadow(FabricUI.SI(3f), FabricUI.SI(6f));
        pad.type = Image.Type.Sliced;
        pad.color = new Color(0, 0, 0, 0.45f);
        pad.raycastTarget = false;
        var sh = (RectTransform)shadow.transform;
        sh.anchorMin = new Vector2(0, 1);
        sh.anchorMax = new Vector2(1, 1);
        sh.pivot = new Vector2(0.5f, 1);
        // The shadow runs 6 past each side and from 2 above the top to 50 below it, deeper than
        // the 44 slot.
        sh.offsetMin = new Vector2(-FabricUI.S(6), -FabricUI.S(50));
        sh.offsetMax = new Vector2(FabricUI.S(6), FabricUI.S(2));

        // The drop is created before the cap, so it draws underneath it. Both share the soft
        // sprite.
        key._drop = Piece(slot.transform, "Drop", soft, GUIHelper.ColCapDrop);
        key._cap = Piece(slot.transform, "Cap", soft, Color.white);
        key._cap.gameObject.AddComponent<KitVerticalGradient>().Set(GUIHelper.ColCapTop, GUIHelper.ColCapBottom);
        FabricUI.AddBorder(key._cap.gameObject, GUIHelper.ColPressedFill, 3);

        // The legend's own three-shadow set (.stitchframe-deck-key-legend): it sits inside the cap like
        // a recess, and the set sharpens as the lamp lights so the symbol reads lit, not merely tinted.
        // The set goes on the icon rather than the cap so a depressed cap drags it along.
        var legend = KitParts.Icon(key._cap, icon, GUIHelper.ColText, 20f);
        FabricUI.AddLayout(legend.gameObject, -1, -1, -1, -1, -1, -1, true);
        var legendRt = legend.rectTransform;
        legendRt.pivot = legendRt.anchorMax = legendRt.anchorMin = new Vector2(0.5f, 0.5f);
        // The legend is raised 3 from the cap's middle. On the 40-tall cap, its centre sits 17
        // from the top.
        legendRt.anchoredPosition = new Vector2(0, FabricUI.S(3f));
        legendRt.sizeDelta = new Vector2(FabricUI.S(20), FabricUI.S(20));
        key._icon = legend;

        key._light = light;
        // A lamp exists only when light has some alpha. A clear light leaves every lens field
        // null.
        if (light.a > 0f)
        {
            key.BuildLens();
        }

        // This Shadow is added after the Outlines from BuildLens, so it comes after them in the
        // icon's mesh-effect order. Light writes to it, so it has to exist before the first Light
        // or KitValue.
        key._setIn = legend.gameObject.AddComponent<Shadow>();
        key._setIn.effectDistance = new Vector2(0, FabricUI.S(1));

        if (light.a > 0f)
        {
            // Lamp keys ease their lighting through _lit. Keys without a lamp have no _lit, so
            // SetLatched's _lit?.To does nothing for them.
            key._lit = new KitValue(0f, key.Light);
        }
        else
        {
            key.Light(0f);   // a key with no lamp still has the legend's own rest set
        }

        // --- the label under it: the word, then the keycap or a value readout
        var lg = FabricUI.CreateVerticalGroup(go.transform, "Label", 3f, null);
        var lay = lg.GetComponent<VerticalLayoutGroup>();
        lay.childAlignment = TextAnchor.UpperCenter;
        lay.childForceExpandWidth = false;
        key._word = KitParts.Label(lg.transform, word, 13, GUIHelper.ColMuted, false);
        if (!string.IsNullOrEmpty(keycap))
        {
            KitKeycap.Create(lg.transform, keycap, false);
        }
        else
        {
            // Only keys without a keycap get a value label. For the others, SetValue is ignored.
            key._value = KitParts.Label(lg.transform, "", 13, GUIHelper.ColFaint, false);
        }

        // Sets the rest offsets, so the drop block shows its 4 below the cap before any press.
        key.Place();
        return key;
    }

    public void SetLatched(bool on)
    {
        Latched = on;
        // The lamp eases over 0.12 seconds. The word colour and cap position change at once.
        _lit?.To(on ? 1f : 0f, 0.12f, KitEase.Out);
        _word.color = on ? GUIHelper.ColText : GUIHelper.ColMuted;
        Place();
    }

    /// <summary>A lit key's lens has four parts. A 44x4 slot takes the deck colour, tinted 20% toward
    /// the lamp. A 44x4 halo, a 38x1 filament and a 62x22 glow sit with it
    /// (StitchworkUI.jsx 582-610, the .deck-key-lamp-* rules).</summary>
    private void BuildLens()
    {
        var soft = FabricUI.CreateRoundedSprite(FabricUI.SI(2f), FabricUI.SI(6f));

        // the slot: deck colour tinted 20% toward the lamp, lip shadowed; `top` is where each top edge sits
        var slot = Bar(_cap, "LensSlot", soft, Color.Lerp(GUIHelper.ColLampSlot, _light, 0.2f), 44, 4, 32);
        FabricUI.AddBorder(slot.gameObject, new Color(1, 1, 1, 0.08f), 2);
        Bar(slot.transform, "Shade", null, new Color(0, 0, 0, 0.55f), 40, 1, 0);

        _haloGlow = Bar(_cap, "LensGlow", KitSprites.Glow(FabricUI.SI(19f)), Color.clear, 62, 22, 23);
        _halo = Bar(_cap, "LensHalo", soft, Color.clear, 44, 4, 32);
        _filament = Bar(_cap, "Filament", FabricUI.CreateRoundedSprite(FabricUI.SI(1f), FabricUI.SI(4f)), Color.clear, 38, 1, 33.5f);

        // the light the press sends up through the legend: it sits between the slot and the
        // symbol, soft enough to pool behind the glyph rather than to read as a source
        var under = new GameObject("LegendGlow", typeof(RectTransform));
        under.transform.SetParent(_cap, false);
        // Taking the icon's sibling index puts the glow just before the icon, so it draws behind
        // the glyph.
        under.transform.SetSiblingIndex(_icon.transform.GetSiblingIndex());
        _legendGlow = under.AddComponent<Image>();
        _legendGlow.sprite = KitSprites.Glow(FabricUI.SI(IconCentre));
        _legendGlow.type = Image.Type.Sliced;
        _legendGlow.raycastTarget = false;
        FabricUI.AddLayout(under, -1f, -1f, -1f, -1f, -1f, -1f, true);
        var glowRt = (RectTransform)under.transform;
        glowRt.pivot = glowRt.anchorMax = glowRt.anchorMin = new Vector2(0.5f, 0.5f);
        glowRt.anchoredPosition = new Vector2(0, FabricUI.S(3f));
        // This has the same anchor and offset as the icon, so the 36-square glow is centred behind
        // the 20-square glyph.
        glowRt.sizeDelta = new Vector2(FabricUI.S(36), FabricUI.S(36));

        _legendNear = _icon.gameObject.AddComponent<Outline>();
        _legendNear.effectDistance = new Vector2(FabricUI.S(1), -FabricUI.S(1));
        _legendWide = _icon.gameObject.AddComponent<Outline>();
        _legendWide.effectDistance = new Vector2(FabricUI.S(2), -FabricUI.S(2));
    }

    // The lit key's legend rests at a paler grey than the text swatch: in its full-strength lamp
    // colour it washed out to the same bone as the lamp above it, so the colour is carried by the
    // set instead.
    private static readonly Color LegendRest = new(0.812f, 0.800f, 0.776f);

    /// <summary>Lights the key by x, from 0 to 1. The legend moves from its rest grey to the lamp
    /// core and its 0.45-black set-in fades. On a key with a lamp, the lens, glows and outlines also
    /// take the lamp colour (StitchworkUI.jsx 586-608, the .deck-key-lamp-live rules).</summary>
    private void Light(float x)
    {
        var lit = _light.a > 0f;
        var tint = _light;
        var core = GUIHelper.ColLampCore;
        // A lamp key's rest grey is pulled 15% toward its lamp colour. A key without a lamp rests
        // at plain LegendRest.
        var rest = lit ? Color.Lerp(LegendRest, new Color(tint.r, tint.g, tint.b, 1), 0.15f) : LegendRest;
        _icon.color = Color.Lerp(rest, new Color(core.r, core.g, core.b, 0.91f), x);
        // At x = 0.5 the set-in alpha is 0.225 and the halo alpha 0.26. At x = 1 the set-in is
        // gone.
        _setIn.effectColor = new Color(0, 0, 0, 0.45f * (1 - x));

        // Keys without a lamp have no lens parts, so this returns before any of the null fields
        // are touched.
        if (!lit)
        {
            return;
        }
        _halo.color = new Color(tint.r, tint.g, tint.b, 0.52f * x);
        _haloGlow.color = new Color(tint.r, tint.g, tint.b, 0.25f * x);
        _filament.color = new Color(core.r, core.g, core.b, 0.74f * x);
        _legendGlow.color = new Color(tint.r, tint.g, tint.b, 0.17f * x);
        _legendNear.effectColor = new Color(tint.r, tint.g, tint.b, 0.58f * x);
        _legendWide.effectColor = new Color(tint.r, tint.g, tint.b, 0.08f * x);
    }

    private static Image Bar(Transform parent, string name, Sprite sprite, Color c, float w, float h, float top)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        img.sprite = sprite;
        if (sprite != null)
        {
            img.type = Image.Type.Sliced;
        }
        img.color = c;
        img.raycastTarget = false;
        FabricUI.AddLayout(go, -1, -1, -1, -1, -1, -1, true);
        var rt = (RectTransform)go.transform;
        // The pivot and anchors sit at the parent's top centre, so `top` measures straight down
        // from the top edge and the bar stays centred.
        rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0, -FabricUI.S(top));
        rt.sizeDelta = new Vector2(FabricUI.S(w), FabricUI.S(h));
        return img;
    }

    /// <summary>The keys that surface a readout show it under the word, where other keys show
    /// their keycap.</summary>
    public void SetValue(string v) { if (_value != null) _value.text = v ?? ""; }

    /// <summary>A brief plunge for an action whose press never sticks; it bottoms out where the
    /// plain press does.</summary>
    public void Flash()
    {
        // If the key is already latched, the cap stays down and only the timer is set.
        _flashUntil = Time.unscaledTime + 0.12f;
        Place();
    }

    public void OnPointerDown(PointerEventData e)
    {
        if (!_interactable || e.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        _down = true;
        Place();
    }

    public void OnPointerUp(PointerEventData e)
    {
        _down = false;
        Place();
    }

    public void OnPointerExit(PointerEventData e)
    {
        // This also clears on a plain hover-out, but the latched and flash states keep the cap
        // down.
        _down = false;   // press-then-drag-away clears
        Place();
    }

    public void OnPointerClick(PointerEventData e)
    {
        // A release on the key with any other button, or while disabled, sends nothing.
        if (!_interactable || e.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        Click?.Invoke();
    }

    private void Update()
    {
        // The flash has to end here, because nothing else lifts the cap once the deadline passes.
        if (_flashUntil > 0f && Time.unscaledTime >= _flashUntil)
        {
            _flashUntil = 0f;
            Place();
        }
    }

    /// <summary>The cap drops 3px while pressed, latched or flashing; the block underneath stays
    /// put (StitchworkUI.jsx, the .deck-key.active rules).</summary>
    private void Place()
    {
        bool depressed = _down || Latched || _flashUntil > 0f;
        float capOffset = depressed ? 3 : 0;
        // The cap and drop offsets add to 4 in both states, which keeps the block still while the
        // cap moves 3.
        float dropOffset = depressed ? 1 : 4;   // 4px of block showing raised, 1px pressed
        _cap.anchoredPosition = new Vector2(0, -FabricUI.S(capOffset));
        _drop.anchoredPosition = new Vector2(0, -FabricUI.S(capOffset + dropOffset));
    }

    private static RectTransform Piece(Transform parent, string name, Sprite sprite, Color c)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<Image>();
        img.sprite = sprite;
        img.type = Image.Type.Sliced;
        img.color = c;
        img.raycastTarget = false;
        var rt = (RectTransform)go.transform;
        rt.anchorMin = new Vector2(0, 1);
        rt.anchorMax = new Vector2(1, 1);
        rt.pivot = new Vector2(0.5f, 1);
        // Every piece is top-anchored and 40 tall inside the 44 slot, which leaves 4 below for the
        // raised drop.
        rt.sizeDelta = new Vector2(0, FabricUI.S(40f));
        return rt;
    }
}

/// <summary>
/// The control deck is a recessed block that holds the keys. They sit in one row, 6px apart, and
/// each gets an equal share of the width (StitchworkUI.jsx 832-872).
/// </summary>
public static class KitDeck
{
    public static Transform Create(Transform parent)
    {
        var go = FabricUI.CreateHorizontalGroup(parent, "Deck", 6f,
            new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(7f), FabricUI.SI(5f)));
        var grid = go.GetComponent<HorizontalLayoutGroup>();

        // .stitchframe-deck-slots: the whole field widens, the gaps do not; so the split is the
        // width left after the fixed gaps, shared between the keys
        grid.childForceExpandWidth = true;
        grid.childAlignment = TextAnchor.UpperCenter;

        var img = go.AddComponent<Image>();
        img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(5f), FabricUI.SI(14f));
        img.type = Image.Type.Sliced;
        img.color = GUIHelper.ColDeck;
        img.raycastTarget = false;
        FabricUI.AddBorder(go, GUIHelper.ColBorder, 5);

        var inset = new GameObject("Inset", typeof(RectTransform));
        inset.transform.SetParent(go.transform, false);
        var lip = inset.AddComponent<Image>();
        lip.sprite = KitSprites.InnerShadow(FabricUI.SI(5f), Mathf.Max(1, FabricUI.SI(2f)), Mathf.Max(1, FabricUI.SI(3f)), 0);
        lip.type = Image.Type.Sliced;
        lip.color = new Color(0, 0, 0, 0.5f);
        lip.raycastTarget = false;
        FabricUI.AddLayout(inset, -1, -1, -1, -1, -1, -1, true);
        FabricUI.SetStretch((RectTransform)inset.transform, 0, 0, 0, 0);

        return go.transform;
    }
}
