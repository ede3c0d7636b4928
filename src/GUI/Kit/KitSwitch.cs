/*
 * Builds a toggle whose knob position, track colour and knob colour are all driven by one value
 * running from 0 (off) to 1 (on). `Set` records `On` at once and animates or snaps a `KitValue`
 * that has `Apply` as its callback. `Toggle` flips the state and then reports it through
 * `Changed`, while `Set` alone reports nothing. `KitSwitchRow` places a label beside a switch and
 * moves click and hover handling onto the whole row.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>A two-state switch whose thumb slides rather than jumping.</summary>
public sealed class KitSwitch
{
    public GameObject Root { get; private set; }
    public bool On { get; private set; }
    /// <summary>
    /// Invoked only from `Toggle`, with the new state.
    /// </summary>
    public Action<bool> Changed;

    Image _track;
    Image _knob;
    Image _wash;
    RectTransform _knobRt;
    /// <summary>
    /// Animated position of the switch from 0 to 1; `Apply` turns it into knob placement and
    /// colours.
    /// </summary>
    KitValue _t;

    /// <summary>
    /// Assembles the track, hover wash, knob and touch area. `On` takes the given state without
    /// invoking `Changed`.
    /// </summary>
    public static KitSwitch Create(Transform parent, bool on, Action<bool> changed = null)
    {
        KitSwitch s = new KitSwitch { Changed = changed };
        s.Root = new GameObject("Switch", typeof(RectTransform));
        s.Root.transform.SetParent(parent, false);
        s.Root.AddComponent<LayoutElement>().minWidth = FabricUI.S(40f);
        s.Root.GetComponent<LayoutElement>().preferredWidth = FabricUI.S(40f);
        s.Root.GetComponent<LayoutElement>().minHeight = FabricUI.S(22f);
        s.Root.GetComponent<LayoutElement>().preferredHeight = FabricUI.S(22f);

        s._track = s.Root.AddComponent<Image>();
        s._track.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(11f), FabricUI.SI(22f));
        s._track.type = Image.Type.Sliced;
        FabricUI.AddBorder(s.Root, new Color(1f, 1f, 1f, .14f), 11).sprite =
            FabricUI.CreateBorderSprite(FabricUI.SI(11f), Mathf.Max(1, FabricUI.SI(1f)), FabricUI.SI(24f));

        // A wash of the hover tint stacked over whichever colour the switch is showing.
        GameObject washGo = new GameObject("Wash", typeof(RectTransform));
        washGo.transform.SetParent(s.Root.transform, false);
        s._wash = washGo.AddComponent<Image>();
        // Reuses the track sprite so the tint has the same rounded outline.
        s._wash.sprite = s._track.sprite;
        s._wash.type = Image.Type.Sliced;
        s._wash.color = Color.clear;
        s._wash.raycastTarget = false;
        FabricUI.SetStretch((RectTransform)washGo.transform);

        GameObject knobGo = new GameObject("Knob", typeof(RectTransform));
        knobGo.transform.SetParent(s.Root.transform, false);
        s._knob = knobGo.AddComponent<Image>();
        s._knob.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(8), FabricUI.SI(16));
        s._knob.raycastTarget = false;
        s._knobRt = (RectTransform)knobGo.transform;
        // Anchored at the left middle, so the x that `Apply` sets is the distance from the track's
        // left edge.
        s._knobRt.anchorMin = s._knobRt.anchorMax = s._knobRt.pivot = new Vector2(0, .5f);
        s._knobRt.sizeDelta = new Vector2(FabricUI.S(16f), FabricUI.S(16f));

        // A larger, invisible touch target around the drawn switch.
        Image hit = KitParts.Layer(s.Root.transform, "Hit", null, Color.clear);
        hit.raycastTarget = true;
        RectTransform hitRt = hit.rectTransform;
        hitRt.pivot = new Vector2(.5f, .5f);
        hitRt.anchorMin = hitRt.anchorMax = new Vector2(.5f, .5f);
        hitRt.sizeDelta = new Vector2(FabricUI.S(44f), FabricUI.S(44f));
        hit.transform.SetAsFirstSibling();

        KitClickable click = s.Root.AddComponent<KitClickable>();
        click.Click = () => s.Toggle();
        click.Hover = s.Hover;

        // `_t` starts at the end value for the given state, so the switch opens in place rather
        // than sliding in.
        s._t = new KitValue(on ? 1f : 0f, s.Apply);
        s.On = on;
        return s;
    }

    public void Hover(bool on) => _wash.color = on ? KitHover.HoverTint : Color.clear;

    public void Toggle()
    {
        // `Set` runs before `Changed`, so listeners read the new `On`.
        Set(!On);
        Changed?.Invoke(On);
    }

    /// <summary>
    /// With `instant` the value jumps; otherwise it eases out over 0.12. `Changed` is not fired
    /// either way.
    /// </summary>
    public void Set(bool on, bool instant = false)
    {
        On = on;
        if (instant)
            _t.Snap(on ? 1f : 0f);
        else
            _t.To(on ? 1f : 0f, 0.12f, KitEase.Out);
    }

    void Apply(float v)
    {
        if (_knobRt == null)
            return;
        // v = 0 puts the knob at x 2 and v = 1 at x 22, so a 16-wide knob leaves 2 units each side
        // of the 40-wide track.
        _knobRt.anchoredPosition = new Vector2(FabricUI.S(Mathf.Lerp(2f, 22f, v)), 0f);
        // Track and knob blend with the same v, so the colours are halfway when the knob is
        // mid-slide.
        _track.color = Color.Lerp(GUIHelper.ColOffTrack, GUIHelper.ColConfirmTrack, v);
        _knob.color = Color.Lerp(GUIHelper.ColFaint, GUIHelper.ColText, v);
    }
}

/// <summary>A switch set against its label, with the whole row taking the click.</summary>
public static class KitSwitchRow
{
    /// <summary>
    /// Returns the inner switch so callers can `Set` it or read `On`; `changed` is passed straight
    /// to the switch.
    /// </summary>
    public static KitSwitch Create(Transform parent, string label, bool on, Action<bool> changed,
        string tooltip = null, float labelWidth = 0f)
    {
        GameObject row = FabricUI.CreateHorizontalGroup(parent, "SwitchRow", 10f);
        LayoutElement rowLe = row.AddComponent<LayoutElement>();
        rowLe.minHeight = FabricUI.S(28f);
        rowLe.preferredHeight = FabricUI.S(28f);
        rowLe.flexibleWidth = -1f;
        row.AddComponent<Image>().color = Color.clear;

        GameObject l = FabricUI.CreateText(row.transform, "Label", label, 14, GUIHelper.ColText, TextAnchor.MiddleLeft);
        // Pinned to a given width unless asked to fill, so switches down a window line up.
        if (labelWidth > 0f)
            FabricUI.AddLayout(l, FabricUI.S(labelWidth), -1f, FabricUI.S(labelWidth), -1f, -1f, -1f);
        else
            FabricUI.AddLayout(l, 0f, -1f, -1f, -1f, 1f, -1f);
        Text lt = l.GetComponent<Text>();
        lt.horizontalOverflow = HorizontalWrapMode.Wrap;
        lt.verticalOverflow = VerticalWrapMode.Truncate;

        KitSwitch sw = KitSwitch.Create(row.transform, on, changed);
        // The row takes over hover, so the wash lights while the pointer is anywhere on the row.
        sw.Root.GetComponent<KitClickable>().Hover = null;

        KitClickable click = row.AddComponent<KitClickable>();
        // A row click goes through `Toggle`, so `Changed` fires just as it would for the switch
        // itself.
        click.Click = sw.Toggle;
        click.Hover = sw.Hover;

        // A tooltip is attached only when one is given and non-empty.
        if (!string.IsNullOrEmpty(tooltip))
            KitTip.Set(row, tooltip);
        return sw;
    }
}
