/*
 * Binds a KeyCode config entry through a clickable key cap. Each instance joins a static registry;
 * a left click makes it the one listening capture and opens a shared strip under its row. From
 * then on, the static Tick, polled per frame, takes the next key press or mouse click. Set writes
 * the entry, then checks the registry and the game-use callback for clashes, and may reopen the
 * strip with swap, undo or keep buttons. Every change ends in RepaintAll, which recolours each
 * registered capture by one priority: listening, shared key, game key, no key, plain.
 */
namespace Stitchwork.GUI.Kit;

using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Sets a key. A click listens for the next key; a right click either
/// cancels the listening or puts back the default.
/// </summary>
public sealed class KitKeyCapture : MonoBehaviour,
    IPointerClickHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Clashes are found by comparing this entry's value with other captures' entries; a capture
    /// sharing this same entry object never counts as a clash.
    /// </summary>
    public ConfigEntry<KeyCode> Entry { get; private set; }
    public string Action { get; private set; }

    /// <summary>
    /// Gives the name of the game's own action on a key, or null when the game does not use it; the
    /// delegate itself may be null.
    /// </summary>
    private Func<KeyCode, string> _gameUse;
    /// <summary>
    /// The strip is created under _stripHost as the sibling right after _row.
    /// </summary>
    private Transform _row;
    private Transform _stripHost;
    private Image _fill, _edge, _bottom, _ring, _glyph;
    private Text _text;
    private KitTip _tip;
    /// <summary>
    /// True while the pointer is over the cap; it only brightens the plain bound state.
    /// </summary>
    private bool _over;

    /// <summary>Frame whose press set a key, so that one cannot also remove it.</summary>
    public static int BoundFrame { get; private set; } = -1;
    private const float BreathSeconds = 1.6f;
    private static readonly Color Teal = new(0.20f, 0.667f, 0.533f);
    private static readonly Color Rose = new(0.80f, 0.20f, 0.40f);
    private static readonly Color RoseText = new(0.925f, 0.420f, 0.569f);
    private static readonly Color Amber = new(1f, 0.749f, 0.200f);
    private static readonly Color AmberText = new(1f, 0.824f, 0.478f);

    /// <summary>
    /// Every live capture, filled by Create and emptied by OnDestroy; read by the clash checks and
    /// RepaintAll.
    /// </summary>
    private static readonly List<KitKeyCapture> _all = new();
    /// <summary>
    /// At most one capture listens at a time; a new left click cancels the old one first.
    /// </summary>
    private static KitKeyCapture _listening;
    /// <summary>
    /// Only one strip exists at once, whichever capture opened it.
    /// </summary>
    private static GameObject _strip;
    /// <summary>
    /// Tick handles the left press itself and closes the strip on it, so the No key button never
    /// gets its own click; Tick hit-tests this rect instead.
    /// </summary>
    private static RectTransform _noKey;
    /// <summary>
    /// The two frames start unequal, so a first right click restores the default; they only match
    /// when the right press that cancelled listening also landed on a capture.
    /// </summary>
    private static int _rightCancelFrame = -1;
    private static int _rightPressFrame = -2;
    /// <summary>
    /// Built once, on the first Tick that reaches the key scan.
    /// </summary>
    private static KeyCode[] _candidates;

    /// <summary>While listening, every key is answered by <see cref="Tick"/>.</summary>
    public static bool Listening => _listening != null;

    public static KitKeyCapture Create(Transform parent, Transform row, Transform stripHost,
                                       ConfigEntry<KeyCode> entry, string action,
                                       Func<KeyCode, string> gameUse)
    {
        var go = new GameObject("KeyCapture", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var cap = go.AddComponent<KitKeyCapture>();
        cap.Entry = entry;
        cap.Action = action;
        cap._gameUse = gameUse;
        cap._row = row;
        cap._stripHost = stripHost;
        // No Repaint happens here, so the cap shows no key until something repaints it.
        cap.Build();
        _all.Add(cap);
        return cap;
    }

    private void Build()
    {
        var layout = gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(FabricUI.SI(7), FabricUI.SI(7), 0, 0);
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;

        const int S = 46, K = 26;
        FabricUI.AddLayout(gameObject, -1f, FabricUI.S(K), FabricUI.S(S), FabricUI.S(K));

        _ring = KitParts.Layer(transform, "Ring",
            FabricUI.CreateBorderSprite(FabricUI.SI(8), Mathf.Max(1, FabricUI.SI(3)),
                                        FabricUI.SI(24)));
        // Negative offsets push the ring 3 units past the cap on every side, so it glows around
        // it.
        FabricUI.SetStretch((RectTransform)_ring.transform, -FabricUI.S(3), -FabricUI.S(3),
                            -FabricUI.S(3), -FabricUI.S(3));
        _fill = KitParts.Layer(transform, "Fill",
            FabricUI.CreateRoundedSprite(FabricUI.SI(5), FabricUI.SI(14)));
        // Makes the fill catch pointer events for the handlers below.
        _fill.raycastTarget = true;
        _edge = KitParts.Layer(transform, "Edge",
            FabricUI.CreateBorderSprite(FabricUI.SI(5), Mathf.Max(1, FabricUI.SI(1)), FabricUI.SI(14)));

        _bottom = KitParts.Layer(transform, "BottomEdge");
        var bottom = (RectTransform)_bottom.transform;
        bottom.anchorMin = Vector2.zero;
        bottom.anchorMax = new Vector2(1f, 0f);
        bottom.pivot = new Vector2(0.5f, 0f);
        // A strip along the bottom edge, 2 units in from each side, from 1 to 3 units up.
        bottom.offsetMin = new Vector2(FabricUI.S(2), FabricUI.S(1));
        bottom.offsetMax = new Vector2(-FabricUI.S(2), FabricUI.S(3));

        _glyph = KitParts.Icon(transform, "mouse-left", GUIHelper.ColKey, 14);
        // Hidden until Repaint finds a glyph for the key.
        _glyph.gameObject.SetActive(false);

        _text = FabricUI.CreateText(transform, "Key", "", 13, GUIHelper.ColKey,
                                    TextAnchor.MiddleCenter).GetComponent<Text>();
        _tip = KitTip.Set(gameObject, null);
    }

    private void OnDestroy()
    {
        // Leaves the registry and lets go of listening and of the right-click hold, so no static
        // state points at a destroyed capture.
        _all.Remove(this);
        if (_listening == this) _listening = null;
        KitRightClick.Hold(this, false);
    }

    public void OnPointerEnter(PointerEventData e)
    {
        _over = true;
        KitRightClick.Hold(this, true);
        Repaint();
    }

    public void OnPointerExit(PointerEventData e)
    {
        _over = false;
        KitRightClick.Hold(this, false);
        Repaint();
    }

    public void OnPointerDown(PointerEventData e)
    {
        // The frame of the right press lets OnPointerClick tell whether Tick already cancelled
        // listening on that same press.
        if (e.button == PointerEventData.InputButton.Right) _rightPressFrame = Time.frameCount;
    }

    public void OnPointerClick(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Right)
        {
            KitRightClick.Take();
            if (_listening != null) Cancel();
            else if (_rightPressFrame != _rightCancelFrame) Set((KeyCode)Entry.DefaultValue);
            return;
        }
        if (e.button != PointerEventData.InputButton.Left) return;
        // A second left click on the listening cap keeps listening rather than restarting.
        if (_listening == this) return;

        // Releases any other listening capture and closes the old strip first.
        Cancel();
        _listening = this;
        KitCancel.Wait(this, true);
        ShowStrip(Teal, 0.10f,
            string.Format(Loc.T("Press a key for {0}. Right click cancels."), Bold(Action)),
            (Loc.T("No key"), () => Set(KeyCode.None)));
        RepaintAll();
    }

    /// <summary>
    /// Answers the keys while listening: a key pressed then is the key,
    /// whatever else it is.
    /// </summary>
    public static void Tick()
    {
        if (_listening == null) return;
        var cap = _listening;
        if (cap == null) { _listening = null; return; }

        // A right press anywhere cancels; the stored frame stops the click that follows on a
        // capture from restoring its default.
        if (Input.GetMouseButtonDown(1))
        {
            KitRightClick.Take();
            _rightCancelFrame = Time.frameCount;
            Cancel();
            return;
        }

        // "No key" lives inside the strip, which is itself a UI object.
        if (Input.GetMouseButtonDown(0))
        {
            if (_noKey != null && RectTransformUtility.RectangleContainsScreenPoint(
                    _noKey, Input.mousePosition, null))
                cap.Set(KeyCode.None);
            else
                Cancel();
            return;
        }

        // Mouse0 and Mouse1 are not in the list, so they only reach the two branches above and are
        // never taken as a key.
        _candidates ??= Candidates();
        // The first key down in enum order wins when several go down in one frame; GetKeyDown is
        // true only in the press frame, so Tick must run every frame to catch each key.
        foreach (var k in _candidates)
            if (Input.GetKeyDown(k)) { cap.Set(k); return; }

        // Still listening: the ring breathes, or stays lit under reduced motion.
        if (cap._ring != null)
        {
            // Phase runs from 0 to 1 and back every 1.6 s: 0 at 0 s, 1 at 0.8 s, so the ring alpha
            // swings between 0 and 0.20; reduced motion holds it at 0.20.
            float phase = KitTween.ReducedMotion ? 1f : 0.5f - 0.5f *
                Mathf.Cos(Time.unscaledTime / BreathSeconds * 2f * Mathf.PI);
            cap._ring.color = new Color(Teal.r, Teal.g, Teal.b, 0.20f * phase);
        }
    }

    public static void Cancel()
    {
        // With nothing listening, Cancel still closes any strip and repaints.
        var was = _listening;
        _listening = null;
        if (was != null) KitCancel.Wait(was, false);
        CloseStrip();
        RepaintAll();
    }

    /// <summary>
    /// Every key below the joystick buttons, save Escape and the left and
    /// right mouse buttons, which <see cref="Tick"/> answers itself.
    /// </summary>
    private static KeyCode[] Candidates()
    {
        var list = new List<KeyCode>();
        foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
        {
            // Escape is never offered, so pressing it does not end listening through this scan.
            if (k == KeyCode.None || k == KeyCode.Escape) continue;
            if (k == KeyCode.Mouse0 || k == KeyCode.Mouse1) continue;
            // Enum.GetValues can list one value under several names, so Contains keeps each code
            // once; the bound keeps joystick codes out while Mouse2 to Mouse6 stay in.
            if (k < KeyCode.JoystickButton0 && !list.Contains(k)) list.Add(k);
        }
        return list.ToArray();
    }

    private void Set(KeyCode key)
    {
        // The old value feeds the Undo and Swap buttons.
        var old = Entry.Value;
        if (_listening == this) { _listening = null; KitCancel.Wait(this, false); }
        CloseStrip();
        BoundFrame = Time.frameCount;
        Entry.Value = key;
        // Clearing to None checks no clash and opens no strip.
        if (key != KeyCode.None)
        {
            // Only the first clashing capture found is named in the strip.
            var other = _all.Find(o => o != this && o != null && o.Entry != Entry && o.Entry.Value == key);
            string game = _gameUse?.Invoke(key);
            // Swap example: A holds F and B holds G; setting A to G finds B, and Swap gives B the
            // F that A had.
            if (other != null)
            {
                ShowStrip(Rose, 0.10f,
                    string.Format(Loc.T("{0} is {1}'s key too."), Bold(KitKeys.Name(key)), other.Action),
                    (Loc.T("Swap"), () => { other.Entry.Value = old; CloseStrip(); RepaintAll(); }),
                    (Loc.T("Undo"), () => { Entry.Value = old; CloseStrip(); RepaintAll(); }),
                    (Loc.T("Keep both"), CloseStrip));
            }
            else if (game != null)
            {
                // Names which of the game's actions it is taken for, so the
                // conflict can be put right without opening Key Bindings.
                ShowStrip(Amber, 0.09f,
                    string.Format(Loc.T("The game uses {0} too, for {1}. A press does both."),
                                  Bold(KitKeys.Name(key)), Bold(game)),
                    (Loc.T("Undo"), () => { Entry.Value = old; CloseStrip(); RepaintAll(); }),
                    (Loc.T("Keep"), CloseStrip));
            }
        }
        // Other captures' clash colours change with this entry too, so all are repainted.
        RepaintAll();
    }

    /// <summary>Key names on the strip in bold.</summary>
    private static string Bold(string s) => "<b>" + s + "</b>";

    private void ShowStrip(Color tone, float alpha, string line,
                           params (string Label, Action Do)[] buttons)
    {
        CloseStrip();
        // It enters in the second slot: what took the key, and how to undo.
        _strip = FabricUI.CreateHorizontalGroup(_stripHost, "KeyStrip", 8,
            new RectOffset(FabricUI.SI(10), FabricUI.SI(8), FabricUI.SI(6), FabricUI.SI(6)));
        // Placed right after the row, so the strip shows directly below this capture's row.
        _strip.transform.SetSiblingIndex(_row.GetSiblingIndex() + 1);

        var img = _strip.AddComponent<Image>();
        img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(12));
        img.type = Image.Type.Sliced;
        img.color = new Color(tone.r, tone.g, tone.b, alpha);

        var text = KitParts.Label(_strip.transform, line, 13, GUIHelper.ColText, true);
        // Rich text is on for the tags added by Bold.
        text.supportRichText = true;
        FabricUI.AddLayout(text.gameObject, 0f, -1f, -1f, -1f, 1f);

        _noKey = null;
        foreach (var (label, act) in buttons)
        {
            var b = KitButton.Create(_strip.transform, label, label, act, KitVariant.Default, KitSize.Small);
            // The No key button is found by its localized label, so Tick can hit-test its rect.
            if (label == Loc.T("No key")) _noKey = (RectTransform)b.transform;
        }
    }

    private static void CloseStrip()
    {
        // Destroy takes effect only at the end of the frame, so the strip is hidden first to leave
        // the layout and the view at once.
        if (_strip != null) { _strip.SetActive(false); Destroy(_strip); }
        _strip = null;
        _noKey = null;
    }

    private static void RepaintAll()
    {
        foreach (var c in _all)
            if (c != null) c.Repaint();
    }

    public void Repaint()
    {
        // Before Build has run, there is nothing to paint.
        if (_fill == null) return;

        KeyCode key = Entry.Value;
        bool listening = _listening == this;

        var shared = new List<string>();
        if (key != KeyCode.None)
            foreach (var o in _all)
                if (o != this && o != null && o.Entry != Entry && o.Entry.Value == key)
                    shared.Add(o.Action);

        // What the game itself uses the key for, if anything.
        string game = key != KeyCode.None ? _gameUse?.Invoke(key) : null;

        Color line, fill, content;
        float lineAlpha, fillAlpha;
        // The first matching state wins: listening, then a key shared with another capture, then a
        // game key, then no key, then the plain key, whose alphas rise on hover.
        if (listening) { line = Teal; lineAlpha = 1f; fill = Teal; fillAlpha = 0.14f; content = Teal; }
        else if (shared.Count > 0) { line = Rose; lineAlpha = 0.85f; fill = Rose; fillAlpha = 0.14f; content = RoseText; }
        else if (game != null) { line = Amber; lineAlpha = 0.80f; fill = Amber; fillAlpha = 0.12f; content = AmberText; }
        else if (key == KeyCode.None) { line = Color.white; lineAlpha = 0.14f; fill = Color.clear; fillAlpha = 0f; content = GUIHelper.ColFaint; }
        else { line = GUIHelper.ColKey; lineAlpha = _over ? 0.75f : 0.45f; fill = GUIHelper.ColKey; fillAlpha = _over ? 0.15f : 0.07f; content = GUIHelper.ColKey; }

        _edge.color = new Color(line.r, line.g, line.b, lineAlpha);
        // With no key, the bottom edge vanishes unless listening.
        _bottom.color = key == KeyCode.None && !listening
            ? Color.clear : new Color(line.r, line.g, line.b, lineAlpha);
        _fill.color = new Color(fill.r, fill.g, fill.b, fillAlpha);
        // While listening, the ring belongs to Tick's breathing.
        if (!listening) _ring.color = Color.clear;

        var legend = KitKeys.Legend(key);
        // A glyph is shown only if the legend names one and its icon asset loads; otherwise text
        // stands in.
        bool glyph = !listening && legend != null && legend.Value.Glyph != null
            && KitAssets.ButtonIcon(legend.Value.Glyph) != null;
        _glyph.gameObject.SetActive(glyph);
        if (glyph)
        {
            _glyph.sprite = KitAssets.ButtonIcon(legend.Value.Glyph);
            _glyph.color = content;
        }
        // An ellipsis shows while listening and a dash for no key; beside a glyph, the badge shows
        // instead (Mouse4 gives mouse-left with 5, while Mouse0 gives no text and the text is
        // hidden); otherwise the legend text.
        string text = listening ? "…" : key == KeyCode.None ? "—" : glyph
            ? (legend.Value.Badge ?? "") : legend?.Text ?? key.ToString();
        _text.gameObject.SetActive(text.Length > 0);
        _text.text = text;
        _text.color = content;
        // Three or more characters, such as Num5, drop the font by a point.
        _text.fontSize = FabricUI.FontSize(text.Length >= 3 ? 12 : 13);

        // The hovercard names what else the same key is bound to.
        var lines = new List<string>();
        if (key == KeyCode.None) lines.Add(Loc.T("No key"));
        if (shared.Count > 0)
            lines.Add(string.Format(Loc.T("Shared with {0}."), string.Join(", ", shared)));
        if (game != null) lines.Add(string.Format(Loc.T("The game uses this key too: {0}."), game));
        _tip.Text = lines.Count > 0 ? string.Join("\n", lines) : null;
        // The right-click hint names the default key, read from the entry's DefaultValue.
        _tip.Hints = new[]
        {
            new KitHint(Loc.T("Change"), KitInput.Click),
            new KitHint(string.Format(Loc.T("Back to the default ({0})"),
                                      KitKeys.Name((KeyCode)Entry.DefaultValue)), KitInput.RightClick),
        };
    }
}
