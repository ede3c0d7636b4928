/*
 * A keybinding button that listens after a left click until a key, a right press or another left
 * click ends the listen, then writes the result to its config entry and warns about clashes. Every
 * instance joins the static _all list, and at most one is the static _listening instance; one
 * static _strip holds the inline message under the row that last spoke. Tick must run each frame
 * for a listen to finish: it reads input and calls Set, which writes the entry and opens a strip
 * whose buttons write back through Assign. Set and Cancel end in RepaintAll, because one rebind
 * can change the clash colours of other rows.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Stitchwork.GUI.Kit.KitParts;

namespace Stitchwork.GUI.Kit;

// The rebinding control: click it, press a key, and it rebinds. A right click goes back to the default.
internal sealed class KitKeyCapture : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Period of the listening ring's pulse, in seconds; Tick's easing uses it.
    /// </summary>
    private const float BreathSeconds = 1.6f;

    private static readonly Color Teal = new(0.2f, 0.667f, 0.533f);
    private static readonly Color Rose = new(0.8f, 0.2f, 0.4f);
    private static readonly Color RoseText = new(0.925f, 0.42f, 0.569f);
    private static readonly Color Amber = new(1f, 0.749f, 0.2f);
    private static readonly Color AmberText = new(1f, 0.824f, 0.478f);

    /// <summary>
    /// Every live capture, added in Create and removed in OnDestroy; clash checks and RepaintAll
    /// scan it.
    /// </summary>
    private static readonly List<KitKeyCapture> _all = new();
    /// <summary>
    /// The frame of the last right press that cancelled a listen in Tick, and the frame of the last
    /// right press on a capture. They start unequal so that the first right click is not mistaken
    /// for a cancel.
    /// </summary>
    private static int _rightCancelFrame = -1;
    private static int _rightPressFrame = -2;

    /// <summary>
    /// The frame of the latest Set, recorded before the entry is written; the key press that ended
    /// a listen falls in this same frame.
    /// </summary>
    public static int BoundFrame { get; private set; } = -1;

    /// <summary>
    /// Create fills one of these two and leaves the other null; a null _chord means modifiers are
    /// dropped.
    /// </summary>
    private ConfigEntry<KeyCode> _plain;
    private ConfigEntry<KeyChord> _chord;
    /// <summary>
    /// Gives the name of the game's own use of a key, or null when the game does not use it; if the
    /// delegate itself is null, no game warning is shown.
    /// </summary>
    private Func<KeyCode, string> _gameUse;
    /// <summary>
    /// The strip is inserted into _stripHost at the sibling index right after _row.
    /// </summary>
    private Transform _row;
    private Transform _stripHost;
    private Image _fill;
    private Image _edge;
    private Image _bottom;
    private Image _ring;
    private Image _glyph;
    private Text _text;
    private KitTip _tip;
    private bool _over;

    /// <summary>
    /// The capture waiting for a key, or null; only one listens at a time because a new listen
    /// cancels any other first.
    /// </summary>
    private static KitKeyCapture _listening;
    private static GameObject _strip;
    // The small button that clears the key. The strip is rebuilt whenever its message changes, so this is
    // reset with it.
    private static RectTransform _noKey;

    public string Action { get; private set; }

    // A key, and the Ctrl, Shift and Alt held with it.
    private KeyChord Bound => _chord?.Value ?? new KeyChord(_plain.Value, false, false, false);
    /// <summary>
    /// A plain entry's default becomes a chord with no modifiers, so both kinds compare and print
    /// the same way.
    /// </summary>
    private KeyChord Default => _chord != null
        ? (KeyChord)_chord.DefaultValue
        : new KeyChord((KeyCode)_plain.DefaultValue, false, false, false);
    /// <summary>
    /// A plain entry keeps only the key, so any modifiers in c are lost.
    /// </summary>
    private void Assign(KeyChord c)
    {
        if (_chord != null) _chord.Value = c;
        else _plain.Value = c.Key;
    }
    /// <summary>
    /// True for another capture on the same config entry, which must not count as a clash with
    /// itself.
    /// </summary>
    private bool SameEntry(KitKeyCapture o) => o._plain == _plain && o._chord == _chord;
    /// <summary>
    /// An unbound key never clashes. If either side is a plain entry, the key alone decides, so
    /// plain F and Ctrl+F are shared; two chorded entries clash only when their chords are Equal.
    /// </summary>
    private bool Shares(KitKeyCapture o) { var a = Bound; var b = o.Bound; return a.Key != 0 && a.Key == b.Key && (_chord == null || o._chord == null || a.Equals(b)); }

    public void ResetToDefault() { Assign(Default); }

    public static bool Listening => _listening != null;

    public static KitKeyCapture Create(Transform parent, Transform row, Transform stripHost, ConfigEntry<KeyCode> entry,
        string action, Func<KeyCode, string> gameUse) => Create(parent, row, stripHost, entry, null, action, gameUse);

    public static KitKeyCapture Create(Transform parent, Transform row, Transform stripHost, ConfigEntry<KeyChord> entry,
        string action, Func<KeyCode, string> gameUse) => Create(parent, row, stripHost, null, entry, action, gameUse);

    private static KitKeyCapture Create(Transform parent, Transform row, Transform stripHost, ConfigEntry<KeyCode> plain,
        ConfigEntry<KeyChord> chord, string action, Func<KeyCode, string> gameUse)
    {
        var go = new GameObject("KeyCapture", new Type[] { typeof(RectTransform) });
        go.transform.SetParent(parent, false);
        var c = go.AddComponent<KitKeyCapture>();
        c._plain = plain; c._chord = chord;
        c.Action = action; c._gameUse = gameUse; c._row = row; c._stripHost = stripHost;
        // Build runs before the instance joins _all, so RepaintAll never reaches a capture whose
        // images don't exist yet.
        c.Build();
        _all.Add(c);
        return c;
    }

    private void Build()
    {
        var hl = gameObject.AddComponent<HorizontalLayoutGroup>();
        hl.padding = new RectOffset(FabricUI.SI(7f), FabricUI.SI(7f), 0, 0);
        hl.childAlignment = TextAnchor.MiddleCenter;
        hl.childControlWidth = hl.childControlHeight = true;
        hl.childForceExpandWidth = hl.childForceExpandHeight = false;
        FabricUI.AddLayout(gameObject, -1f, FabricUI.S(26f), FabricUI.S(46f), FabricUI.S(26f), -1f, -1f, false);
        // The ring extends 3 scaled units beyond the key on every side; it stays clear except
        // while listening, when Tick pulses its alpha.
        _ring = Layer(transform, "Ring", FabricUI.CreateBorderSprite(FabricUI.SI(8), Mathf.Max(1, FabricUI.SI(3)), FabricUI.SI(24)), Color.clear, true, true);
        FabricUI.SetStretch((RectTransform)_ring.transform, -FabricUI.S(3f), -FabricUI.S(3f), -FabricUI.S(3f), -FabricUI.S(3f));
        _fill = Layer(transform, "Fill", FabricUI.CreateRoundedSprite(FabricUI.SI(5), FabricUI.SI(14)), Color.clear, true, true);
        // The fill takes raycasts so the pointer handlers on this object get events across the
        // key's face.
        _fill.raycastTarget = true;
        _edge = Layer(transform, "Edge", FabricUI.CreateBorderSprite(FabricUI.SI(5), Mathf.Max(1, FabricUI.SI(1)), FabricUI.SI(14)), Color.clear, true, true);
        _bottom = Layer(transform, "BottomEdge", null, Color.clear, true, true);
        var bt = (RectTransform)_bottom.transform;
        bt.anchorMin = Vector2.zero; bt.anchorMax = new Vector2(1f, 0f); bt.pivot = new Vector2(0.5f, 0f);
        // A bar along the bottom, inset 2 units at each side and spanning 1 to 3 units up, drawn
        // over the border to thicken the lower edge.
        bt.offsetMin = new Vector2(FabricUI.S(2f), FabricUI.S(1f)); bt.offsetMax = new Vector2(-FabricUI.S(2f), FabricUI.S(3f));
        _glyph = Icon(transform, "mouse-left", GUIHelper.ColKey, 14f);
        // Hidden until Repaint finds a glyph for the bound key.
        _glyph.gameObject.SetActive(false);
        _text = FabricUI.CreateText(transform, "Key", "", 13, GUIHelper.ColKey, TextAnchor.MiddleCenter).GetComponent<Text>();
        _tip = KitTip.Set(gameObject);
    }

    // Take the listening slot down with the object, or the static would keep pointing at a destroyed instance.
    private void OnDestroy()
    {
        _all.Remove(this);
        if (_listening == this) _listening = null;
        KitRightClick.Hold(this, false);
    }

    public void OnPointerEnter(PointerEventData e) { _over = true; KitRightClick.Hold(this, true); Repaint(); }
    public void OnPointerExit(PointerEventData e) { _over = false; KitRightClick.Hold(this, false); Repaint(); }

    public void OnPointerDown(PointerEventData e)
    {
        // Remembered so the click that follows can tell whether Tick already used this same press
        // to cancel a listen.
        if (e.button == PointerEventData.InputButton.Right) _rightPressFrame = Time.frameCount;
    }

    public void OnPointerClick(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Right)
        {
            KitRightClick.Take();
            // A right click on any capture while some capture is listening only cancels.
            if (_listening != null) { Cancel(); return; }
            // The same right press already cancelled a listen in Tick; it does not also reset the key.
            if (_rightPressFrame == _rightCancelFrame) return;
            Set(Default);
            return;
        }
        if (e.button != PointerEventData.InputButton.Left) return;
        if (_listening == this) return;
        // Ends any other listen and closes any open strip, such as an earlier clash warning,
        // before this capture takes over.
        Cancel();
        _listening = this;
        KitCancel.Wait(this, true);
        var prompt = _chord != null
            ? Loc.T("Press a key for {0}. Hold Ctrl, Shift or Alt with it for a combination. Right click cancels.")
            : Loc.T("Press a key for {0}. Right click cancels.");
        // Tick hit-tests the "No key" button on the mouse press, because a left press anywhere
        // else ends the listen.
        ShowStrip(Teal, 0.1f, string.Format(prompt, Bold(Action)),
            (Loc.T("No key"), () => Set(default)));
        // Repaints every row, because the one that was listening before goes back to its normal
        // look.
        RepaintAll();
    }

    public static void Tick()
    {
        // Does nothing unless a capture is listening.
        if (_listening == null) return;
        var self = _listening;
        // Unity's equality reports a destroyed component as null even while the static still
        // references it, so a capture destroyed mid-listen is dropped here.
        if (self == null) { _listening = null; return; }
        // The right press cancels and records its frame, so the click that follows on a capture
        // won't also reset that capture to its default.
        if (Input.GetMouseButtonDown(1)) { KitRightClick.Take(); _rightCancelFrame = Time.frameCount; Cancel(); return; }

        if (Input.GetMouseButtonDown(0))
        {
            // "No key" clears the action's key and ends the listen; any other left click cancels it.
            if (_noKey != null && RectTransformUtility.RectangleContainsScreenPoint(_noKey, Input.mousePosition, null))
            {
                self.Set(default);
                return;
            }
            Cancel();
            return;
        }

        // Built once, on the first listening frame, and reused after that.
        _candidates ??= Candidates();
        // If several candidates go down in one frame, the first in enum order wins.
        foreach (var k in _candidates)
        {
            if (!Input.GetKeyDown(k)) continue;
            // A chorded entry never takes a bare modifier; it waits for the key held with it.
            if (self._chord != null)
            {
                // If only a modifier went down this frame, nothing is written and the capture
                // keeps listening.
                if (!KeyChord.IsModifier(k)) { self.Set(KeyChord.WithHeld(k)); return; }
            }
            else
            {
                self.Set(new KeyChord(k, false, false, false));
                return;
            }
        }

        if (self._ring != null)
        {
            // p rises from 0 to 1 and falls back once per BreathSeconds: 0 at t=0, 1 at 0.8 s, 0
            // again at 1.6 s. Unscaled time keeps it moving when the time scale is zero, and
            // reduced motion holds p at 1.
            var p = KitTween.ReducedMotion ? 1f : 0.5f - 0.5f * Mathf.Cos(Time.unscaledTime / BreathSeconds * 2f * Mathf.PI);
            // The ring's alpha therefore swings between 0 and 0.2.
            self._ring.color = new Color(Teal.r, Teal.g, Teal.b, 0.2f * p);
        }
    }

    public static void Cancel()
    {
        // With no listener, this still closes any open strip and repaints.
        var l = _listening; _listening = null;
        if (l != null) KitCancel.Wait(l, false);
        CloseStrip();
        RepaintAll();
    }

    private static KeyCode[] _candidates;

    // Every keyboard key and the extra mouse buttons, except the empty slot, Escape, the left and right
    // mouse buttons and the joystick buttons.
    private static KeyCode[] Candidates()
    {
        var list = new List<KeyCode>();
        // Enum.GetValues returns a value once for each aliased name, so Contains keeps each value
        // only once.
        foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
        {
            if (k == KeyCode.None || k == KeyCode.Escape || k == KeyCode.Mouse0 || k == KeyCode.Mouse1) continue;
            if (k < KeyCode.JoystickButton0 && !list.Contains(k)) list.Add(k);
        }
        return list.ToArray();
    }

    // The single writer for this control.
    private void Set(KeyChord chord)
    {
        // The previous chord is kept for the Undo and Swap buttons.
        var old = Bound;
        if (_listening == this) { _listening = null; KitCancel.Wait(this, false); }
        CloseStrip();
        BoundFrame = Time.frameCount;

        // Written before the clash search, because Shares reads Bound, which now returns the new
        // chord.
        Assign(chord);
        var k = chord.Key;
        // Clearing the key with default, whose Key is KeyCode.None, never warns.
        if (k != KeyCode.None)
        {
            // Only the first clashing capture is offered a swap, while Repaint's tooltip lists
            // every one.
            var other = _all.Find(o => o != this && o != null && !o.SameEntry(this) && Shares(o));
            var game = _gameUse?.Invoke(k);
            // A clash with another action takes priority, and the game warning shows only when no
            // action shares the key. Swap gives the other action this capture's old chord; a plain
            // entry keeps only its key.
            if (other != null)
                ShowStrip(Rose, 0.1f, string.Format(Loc.T("{0} is {1}'s key too."), Bold(KitKeys.Name(chord)), other.Action),
                    (Loc.T("Swap"), () => { other.Assign(old); CloseStrip(); RepaintAll(); }),
                    (Loc.T("Undo"), () => { Assign(old); CloseStrip(); RepaintAll(); }),
                    (Loc.T("Keep both"), CloseStrip));
            else if (game != null)
                ShowStrip(Amber, 0.09f, string.Format(Loc.T("The game uses {0} too, for {1}. A press does both."), Bold(KitKeys.Name(k)), Bold(game)),
                    (Loc.T("Undo"), () => { Assign(old); CloseStrip(); RepaintAll(); }),
                    (Loc.T("Keep"), CloseStrip));
        }
        RepaintAll();
    }

    private static string Bold(string s) => "<b>" + s + "</b>";

    private void ShowStrip(Color tone, float alpha, string line, params (string Text, Action Do)[] buttons)
    {
        // Replaces any open strip, so at most one exists.
        CloseStrip();
        var go = FabricUI.CreateHorizontalGroup(_stripHost, "KeyStrip", 8f, new RectOffset(FabricUI.SI(10), FabricUI.SI(8), FabricUI.SI(6), FabricUI.SI(6)));
        // Inline under the row just edited.
        go.transform.SetSiblingIndex(_row.GetSiblingIndex() + 1);
        var bg = go.AddComponent<Image>();
        bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(12));
        bg.type = Image.Type.Sliced;
        bg.color = new Color(tone.r, tone.g, tone.b, alpha);
        var msg = KitParts.Label(go.transform, line, 13, GUIHelper.ColText, true);
        msg.supportRichText = true;
        FabricUI.AddLayout(msg.gameObject, 0f, -1f, -1f, -1f, 1f, -1f, false);
        _noKey = null;
        foreach (var (text, @do) in buttons)
        {
            var b = KitButton.Create(go.transform, text, text, @do, KitVariant.Default, KitSize.Small);
            // Found by its label: the button whose text matches the localized "No key" becomes the
            // rectangle that Tick hit-tests.
            if (text == Loc.T("No key")) _noKey = (RectTransform)b.transform;
        }
        _strip = go;
    }

    // Destroy, not just deactivate: a strip built on every rebind would otherwise pile up as hidden children.
    private static void CloseStrip()
    {
        // Destroy takes effect only at the end of the frame, so the strip is hidden first to
        // vanish at once.
        if (_strip != null) { _strip.SetActive(false); UnityEngine.Object.Destroy(_strip); }
        _strip = null; _noKey = null;
    }

    private static void RepaintAll() { foreach (var c in _all) if (c != null) c.Repaint(); }

    public void Repaint()
    {
        // Returns until Build has created the images.
        if (_fill == null) return;
        var bound = Bound;
        var key = bound.Key;
        bool listen = _listening == this;
        var clash = new List<string>();
        // Collects every clashing action's name for the tooltip, using the same test as Set.
        if (key != KeyCode.None) foreach (var o in _all) if (o != this && o != null && !o.SameEntry(this) && Shares(o)) clash.Add(o.Action);

        var game = key != KeyCode.None ? _gameUse?.Invoke(key) : null;

        Color em, bg; float edge, fill; Color txt;
        // The first matching state wins: listening, then a clash with an action, then a game
        // clash, then unbound, then a plain bound key. Hovering a plain bound key raises the edge
        // alpha from 0.45 to 0.75 and the fill from 0.07 to 0.15.
        if (listen) { em = Teal; edge = 1f; bg = Teal; fill = 0.14f; txt = Teal; }
        else if (clash.Count > 0) { em = Rose; edge = 0.85f; bg = Rose; fill = 0.14f; txt = RoseText; }
        else if (game != null) { em = Amber; edge = 0.8f; bg = Amber; fill = 0.12f; txt = AmberText; }
        else if (key == KeyCode.None) { em = Color.white; edge = 0.14f; bg = Color.clear; fill = 0f; txt = GUIHelper.ColFaint; }
        else { em = GUIHelper.ColKey; edge = _over ? 0.75f : 0.45f; bg = GUIHelper.ColKey; fill = _over ? 0.15f : 0.07f; txt = GUIHelper.ColKey; }

        _edge.color = new Color(em.r, em.g, em.b, edge);
        // A thicker lower edge on a bound capture: an unbound one is flat on every edge.
        _bottom.color = key == KeyCode.None && !listen ? Color.clear : new Color(em.r, em.g, em.b, edge);
        _fill.color = new Color(bg.r, bg.g, bg.b, fill);
        // Outside a listen the ring is cleared here, because Tick colours it only for the
        // listener.
        if (!listen) _ring.color = Color.clear;

        var leg = KitKeys.Legend(key);
        // A glyph only for a bare key; a combination is written out as text.
        bool icon = !listen && !bound.HasModifier
            && leg.HasValue && leg.Value.Glyph != null && KitAssets.ButtonIcon(leg.Value.Glyph) != null;
        _glyph.gameObject.SetActive(icon);
        if (icon) { _glyph.sprite = KitAssets.ButtonIcon(leg.Value.Glyph); _glyph.color = txt; }
        // An ellipsis while listening and a dash when unbound; a chord is spelled out. With a
        // glyph only its badge shows, so Mouse3 to Mouse6 show a number and the three main buttons
        // show no text. Otherwise the legend text is shown.
        var name = listen ? "…" : key == KeyCode.None ? "—" : bound.HasModifier ? KitKeys.Name(bound) : icon ? (leg.Value.Badge ?? "") : (leg?.Text ?? key.ToString());
        // Hiding an empty text leaves the glyph alone in the layout.
        _text.gameObject.SetActive(name.Length > 0);
        _text.text = name;
        _text.color = txt;
        // Names of three or more characters drop a point: "F1" gets 13 and "PgUp" gets 12.
        _text.fontSize = FabricUI.FontSize(name.Length >= 3 ? 12 : 13);

        var lines = new List<string>();
        if (key == KeyCode.None) lines.Add(Loc.T("No key"));
        if (clash.Count > 0) lines.Add(string.Format(Loc.T("Shared with {0}."), string.Join(", ", clash)));
        if (game != null) lines.Add(string.Format(Loc.T("The game uses this key too: {0}."), game));
        _tip.Text = lines.Count > 0 ? string.Join("\n", lines) : null;
        // The hint names the default so the player knows what a right click will bind.
        _tip.Hints = new[] { new KitHint(Loc.T("Change"), KitInput.Click), new KitHint(string.Format(Loc.T("Back to the default ({0})"), KitKeys.Name(Default)), KitInput.RightClick) };
    }
}
