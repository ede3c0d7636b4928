/*
 * Builds a backdrop row: a plate that swaps between black and white, and an opacity slider paired
 * with a percentage field. All three controls share one colour-and-opacity state. Each change
 * writes `_white` or `_opacity` and redraws the controls. The live callback fires for previews,
 * and the commit callback fires once per finished change: a plate click, a slider release or a
 * field end-edit. While the field has focus, `Update` steps it with the arrow keys and fires only
 * live. The `_quiet` flag keeps the slider's own change event from echoing back when the code
 * moves the slider itself.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>Previews artwork and UI over black or white, as black and white backdrops hide different colours.</summary>
public sealed class KitBackdrop : MonoBehaviour
{
    bool _white;
    /// <summary>
    /// Kept within 0 to 1; the slider rounds it to hundredths, and the field sets an exact whole
    /// percentage.
    /// </summary>
    float _opacity;

    Image _back;
    Image _front;
    Slider _slider;
    InputField _field;
    Image _fieldEdge;
    KitTip _tip;
    /// <summary>
    /// Fires on every intermediate change, such as drag ticks and arrow steps, so a preview can
    /// follow along.
    /// </summary>
    Action<bool, float> _live;
    /// <summary>
    /// Fires once per completed change; arrow-key steps leave it to the field's end-edit.
    /// </summary>
    Action<bool, float> _commit;
    /// <summary>
    /// Raised around writes to the slider made by the code, so the slider listener returns early
    /// instead of re-rounding and firing live a second time.
    /// </summary>
    bool _quiet;

    /// <summary>
    /// Builds the label, the strip that hosts this component, the swap plate, the slider and the
    /// percentage field, then paints the starting state. Neither callback fires during
    /// construction, and either may be null.
    /// </summary>
    public static KitBackdrop Create(Transform parent, bool white, float opacity, Action<bool, float> live,
        Action<bool, float> commit)
    {
        GameObject row = FabricUI.CreateHorizontalGroup(parent, "Backdrop", 8f);
        FabricUI.AddLayout(row, -1f, FabricUI.S(32f), -1f, FabricUI.S(32f), -1f, 0f);

        KitParts.Label(row.transform, Util.Loc.T("Backdrop"), 14, GUIHelper.ColMuted);

        // The strip takes what is left.
        GameObject wide = FabricUI.CreateHorizontalGroup(row.transform, "Strip", 0f);
        wide.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
        FabricUI.AddLayout(wide, 0f, -1f, -1f, -1f, 1f, -1f);

        Image stripImg = wide.AddComponent<Image>();
        stripImg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(12));
        stripImg.type = Image.Type.Sliced;
        stripImg.color = GUIHelper.ColSurface2;
        FabricUI.AddBorder(wide, GUIHelper.ColBorderHi, 4, 1);

        // The component sits on the strip, so its `Update` runs only while the strip is active.
        KitBackdrop kb = wide.AddComponent<KitBackdrop>();
        kb._white = white;
        kb._opacity = Mathf.Clamp01(opacity);
        kb._live = live;
        kb._commit = commit;

        // One plate showing both colours; clicking it swaps them.
        GameObject swap = new GameObject("Swap", typeof(RectTransform));
        swap.transform.SetParent(wide.transform, false);
        swap.AddComponent<LayoutElement>().minWidth = FabricUI.S(40f);
        swap.GetComponent<LayoutElement>().preferredWidth = FabricUI.S(40f);
        swap.GetComponent<LayoutElement>().flexibleHeight = -1f;
        swap.AddComponent<Image>().color = Color.clear;
        KitHover.Attach(swap);
        // The front square is added after the back one, so it draws on top and covers part of it.
        kb._back = Square(swap.transform, new Vector2(17f, 6f), 13f, false);
        kb._front = Square(swap.transform, new Vector2(10f, 11f), 14f, true);
        Line(swap.transform, true);
        // A click is a complete change in itself, so live and commit both fire at once.
        swap.AddComponent<KitClickable>().Click = () =>
        {
            kb._white = !kb._white;
            kb.Paint();
            kb._live?.Invoke(kb._white, kb._opacity);
            kb._commit?.Invoke(kb._white, kb._opacity);
        };
        // Starts empty; `Paint` fills in the text and hints for the current colour.
        kb._tip = KitTip.Set(swap, "");

        // How transparent the colour is, with a bare number to read and set exactly.
        GameObject range = new GameObject("Slider", typeof(RectTransform));
        range.transform.SetParent(wide.transform, false);
        FabricUI.AddLayout(range, 0f, -1f, -1f, -1f, 1f, -1f);
        range.AddComponent<Image>().color = Color.clear;

        // The track, and the knob that slides along it.
        GameObject track = new GameObject("Track", typeof(RectTransform));
        track.transform.SetParent(range.transform, false);
        Image rail = track.AddComponent<Image>();
        rail.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(2), FabricUI.SI(6));
        rail.type = Image.Type.Sliced;
        rail.color = GUIHelper.ColBorderHi;
        rail.raycastTarget = false;
        RectTransform trackRt = (RectTransform)track.transform;
        trackRt.anchorMin = new Vector2(0f, 0.5f);
        trackRt.anchorMax = new Vector2(1f, 0.5f);
        trackRt.offsetMin = new Vector2(FabricUI.S(10f), -FabricUI.S(2f));
        trackRt.offsetMax = new Vector2(-FabricUI.S(10f), FabricUI.S(2f));

        GameObject slideArea = new GameObject("Handles", typeof(RectTransform));
        slideArea.transform.SetParent(range.transform, false);
        RectTransform areaRt = (RectTransform)slideArea.transform;
        areaRt.anchorMin = new Vector2(0f, 0.5f);
        areaRt.anchorMax = new Vector2(1f, 0.5f);
        areaRt.offsetMin = new Vector2(FabricUI.S(10f), -FabricUI.S(7f));
        areaRt.offsetMax = new Vector2(-FabricUI.S(10f), FabricUI.S(7f));

        GameObject handle = new GameObject("Handle", typeof(RectTransform));
        handle.transform.SetParent(slideArea.transform, false);
        Image knob = handle.AddComponent<Image>();
        knob.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(7), FabricUI.SI(14));
        knob.type = Image.Type.Sliced;
        knob.color = GUIHelper.ColText;
        ((RectTransform)handle.transform).sizeDelta = new Vector2(FabricUI.S(14f), 0f);

        // A 0 to 1 range maps straight onto `_opacity` with no scaling.
        kb._slider = range.AddComponent<Slider>();
        kb._slider.handleRect = (RectTransform)handle.transform;
        kb._slider.targetGraphic = knob;
        kb._slider.direction = Slider.Direction.LeftToRight;
        kb._slider.minValue = 0f;
        kb._slider.maxValue = 1f;
        kb._slider.transition = Selectable.Transition.None;
        // Rounds the slider to hundredths, for example 0.4567 becomes 46 and then 0.46, so the
        // field's whole percentage matches it; only live fires here.
        kb._slider.onValueChanged.AddListener(x =>
        {
            if (kb._quiet)
                return;
            kb._opacity = Mathf.Round(x * 100f) / 100f;
            kb.Paint();
            kb._live?.Invoke(kb._white, kb._opacity);
        });
        // Releasing the handle commits the change once.
        range.AddComponent<KitBackdropRelease>().Released = () => kb._commit?.Invoke(kb._white, kb._opacity);

        // A percentage rather than a bare 0-1 figure, which reads as an opaque number.
        GameObject amount = FabricUI.CreateHorizontalGroup(wide.transform, "Percent", 2f,
            new RectOffset(FabricUI.SI(4), FabricUI.SI(6), 0, 0));
        amount.AddComponent<Image>().color = new Color(.141f, .141f, .149f, .7f);
        Line(amount.transform, false);

        GameObject fieldGo = FabricUI.CreateInputField(amount.transform, "Field", "");
        fieldGo.AddComponent<LayoutElement>().minWidth = FabricUI.S(38f);
        fieldGo.GetComponent<LayoutElement>().preferredWidth = FabricUI.S(38f);
        fieldGo.GetComponent<LayoutElement>().minHeight = FabricUI.S(24f);
        fieldGo.GetComponent<LayoutElement>().flexibleHeight = -1f;
        kb._field = fieldGo.GetComponent<InputField>();
        kb._field.textComponent.alignment = TextAnchor.MiddleRight;
        kb._field.textComponent.fontSize = FabricUI.FontSize(13);
        // Typing is limited to integers, but `Parse` still rejects anything outside 0 to 100.
        kb._field.contentType = InputField.ContentType.IntegerNumber;
        kb._fieldEdge = FabricUI.AddBorder(fieldGo, Color.clear, 3);
        KitTip.Set(amount,
            Util.Loc.T("Type 0 to 100."),
            new KitHint(Util.Loc.T("Step 5"), KitInput.Key("↑"), KitInput.Key("↓")),
            new KitHint(Util.Loc.T("Step 1"), KitInput.Key(Util.Loc.T("Shift")), KitInput.Plus, KitInput.Key("↑"),
                KitInput.Key("↓")));
        KitParts.Label(amount.transform, "%", 13, GUIHelper.ColFaint);

        // The border turns the danger colour while the text fails `Parse`, for example "150" or an
        // empty field, and clears once it is valid.
        kb._field.onValueChanged.AddListener(t =>
            kb._fieldEdge.color = Parse(t, out _) ? Color.clear : GUIHelper.ColDanger);
        // Valid text sets the exact percentage and fires both callbacks; invalid text is dropped.
        // Either way the border clears, and `Paint` rewrites the field from `_opacity` if it no
        // longer has focus.
        kb._field.onEndEdit.AddListener(t =>
        {
            if (Parse(t, out int v))
            {
                kb._opacity = v / 100f;
                kb._live?.Invoke(kb._white, kb._opacity);
                kb._commit?.Invoke(kb._white, kb._opacity);
            }

            kb._fieldEdge.color = Color.clear;
            kb.Paint();
        });

        kb.Paint();
        return kb;
    }

    /// <summary>
    /// Brings the control in line with outside state, clamping opacity, and fires no callbacks, so
    /// a caller can sync it without an echo.
    /// </summary>
    public void Set(bool white, float opacity)
    {
        _white = white;
        _opacity = Mathf.Clamp01(opacity);
        Paint();
    }

    /// <summary>The backdrop colour, with opacity on its own so the fill tool's colour is untouched.</summary>
    public static Color Colour(bool white, float opacity)
    {
        Color c = white ? GUIHelper.ColBackdropWhite : Color.black;
        return new Color(c.r, c.g, c.b, Mathf.Clamp01(opacity));
    }

    /// <summary>
    /// Accepts only integers from 0 to 100 inclusive; "-5", "101" and "" all fail.
    /// </summary>
    static bool Parse(string t, out int v) => int.TryParse(t, out v) && v >= 0 && v <= 100;

    /// <summary>
    /// Redraws every control from `_white` and `_opacity`. The slider write is wrapped in `_quiet`,
    /// and the field text is left alone while focused so typing is never overwritten.
    /// </summary>
    void Paint()
    {
        _quiet = true;
        _slider.value = _opacity;
        _quiet = false;
        if (!_field.isFocused)
            _field.text = Mathf.RoundToInt(_opacity * 100f).ToString();

        // The front square shows the current backdrop, and the back square shows the one a click
        // would switch to.
        Color shown = _white ? GUIHelper.ColBackdropWhite : Color.black;
        Color under = _white ? Color.black : GUIHelper.ColBackdropWhite;
        _front.color = shown;
        _back.color = under;
        _tip.Text = _white ? Util.Loc.T("White backdrop, for dark or glowing art") : Util.Loc.T("Black backdrop, for bright art");
        // The colour this would switch to, because the tip already says what is shown.
        _tip.Hints = new[] { new KitHint(_white ? Util.Loc.T("Switch to black") : Util.Loc.T("Switch to white"), KitInput.Click) };
    }

    // The arrows step the number while the field has focus.
    void Update()
    {
        if (!_field.isFocused)
            return;
        // Shift gives steps of 1, otherwise steps of 5.
        int step = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 1 : 5;
        // Only key-down counts, so holding an arrow steps once per press; Up wins if both keys go
        // down in the same frame.
        int dir = Input.GetKeyDown(KeyCode.UpArrow) ? step : Input.GetKeyDown(KeyCode.DownArrow) ? -step : 0;
        if (dir == 0)
            return;
        // Steps from the typed text if it is valid, else from the current opacity, then clamps.
        // For example "37" with Shift+Up gives 38, and "98" with Up gives 100.
        int value = Parse(_field.text, out int whole) ? whole : Mathf.RoundToInt(_opacity * 100f);
        value = Mathf.Clamp(value + dir, 0, 100);
        // The text goes in through the box so the preview, the slider and the field all move together.
        _field.text = value.ToString();
        _opacity = value / 100f;
        // Kept quiet so the slider listener stays silent and live fires just once below; commit
        // waits for end-edit, which parses the stepped text.
        _quiet = true;
        _slider.value = _opacity;
        _quiet = false;
        _live?.Invoke(_white, _opacity);
    }

    /// <summary>
    /// `at` is in unscaled units, x from the left edge and y downward from 16 above the vertical
    /// centre, both passed through `FabricUI.S`. The back square at (17, 6) has its top-left corner
    /// 10 units above centre.
    /// </summary>
    static Image Square(Transform parent, Vector2 at, float size, bool front)
    {
        GameObject go = new GameObject(front ? "Front" : "Back", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Image img = go.AddComponent<Image>();
        img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(2), FabricUI.SI(8));
        img.type = Image.Type.Sliced;
        img.raycastTarget = false;
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = new Vector2(0f, .5f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(FabricUI.S(at.x), FabricUI.S(16f - at.y));
        rt.sizeDelta = new Vector2(FabricUI.S(size), FabricUI.S(size));

        // A wide surround lifts the front plate off whatever colour is behind it.
        if (front)
        {
            RectTransform halo = FabricUI.AddBorder(go, GUIHelper.ColSurface2, 3, 2).rectTransform;
            halo.offsetMin = new Vector2(-FabricUI.S(2f), -FabricUI.S(2f));
            halo.offsetMax = new Vector2(FabricUI.S(2f), FabricUI.S(2f));
        }
        // Every square gets a faint white edge so it reads against either colour.
        FabricUI.AddBorder(go, new Color(1, 1, 1, .3f), 2);
        return img;
    }

    /// <summary>
    /// Adds a thin vertical divider pinned to the right or left edge of the parent; its width never
    /// drops below 1, so it cannot vanish when scaled small.
    /// </summary>
    static void Line(Transform parent, bool right)
    {
        GameObject go = new GameObject("Line", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.AddComponent<Image>().color = GUIHelper.ColBorderHi;
        FabricUI.AddLayout(go, -1f, -1f, -1f, -1f, -1f, -1f, true);
        RectTransform rt = (RectTransform)go.transform;
        rt.anchorMin = new Vector2(right ? 1f : 0f, 0f);
        rt.anchorMax = new Vector2(right ? 1f : 0f, 1f);
        rt.pivot = new Vector2(right ? 1f : 0f, .5f);
        rt.sizeDelta = new Vector2(Mathf.Max(1f, FabricUI.S(1f)), 0f);
        rt.anchoredPosition = Vector2.zero;
    }
}

/// <summary>Fires when the pointer is let go of, so the opacity is written once rather than on every drag tick.</summary>
internal sealed class KitBackdropRelease : MonoBehaviour, IPointerUpHandler
{
    public Action Released;

    /// <summary>
    /// Fires on any pointer-up over the slider object.
    /// </summary>
    public void OnPointerUp(PointerEventData e) => Released?.Invoke();
}
