using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

/// <summary>
/// A subject row on a tooltip card: a title and a short explanation.
/// </summary>
public readonly struct KitTipItem
{
    /// <summary>What the thing is, drawn at full contrast.</summary>
    public readonly string Title;
    /// <summary>One clause of consequence, dimmer than the title.</summary>
    public readonly string Why;

    public KitTipItem(string title, string why) { Title = title; Why = why; }
}

/// <summary>
/// The card's content on an interactive control: optional body prose,
/// optional subject rows, then the hint row — in that order, separated by
/// hairlines drawn only between sections that are present.
///
/// A field the caller leaves null or empty is omitted entirely — no label, no
/// separator.
/// </summary>
[DisallowMultipleComponent]
public class KitTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>Body prose. Empty omits the whole block.</summary>
    public string Text;
    public KitHint[] Hints;
    /// <summary>Subject rows, drawn between the prose and the hint row. Empty
    /// omits the whole block.</summary>
    public KitTipItem[] Items;

    /// <param name="go">The hover target — an interactive control.</param>
    /// <param name="body">Optional prose; pass null or empty for a hint-only
    /// tooltip.</param>
    /// <param name="hints">Zero args gives a prose-only tooltip.</param>
    public static KitTip Set(GameObject go, string body = null,
        params KitHint[] hints)
    {
        // The existing component is reused, so a control never carries two tips.
        var tip = go.GetComponent<KitTip>();
        if (tip == null) tip = go.AddComponent<KitTip>();
        // Items is left as it was. A card already open keeps its old content until Rebuild is
        // called.
        tip.Text = body; tip.Hints = hints; return tip;
    }

    public void OnPointerEnter(PointerEventData _) => KitTooltipLayer.Enter(this);
    public void OnPointerExit(PointerEventData _)  => KitTooltipLayer.Exit(this);

    // A widget deactivated while hovered gets no pointer exit, so let go here.
    private void OnDisable() => KitTooltipLayer.Exit(this);
}

/// <summary>
/// One render path for tooltips. Opt-in: only a widget with a <see cref="KitTip"/>
/// on it gets one.
///
/// A tip is one card: optional body prose, subject rows, then keyboard hints,
/// each hint row aligned under its own caps.
/// </summary>
public static class KitTooltipLayer
{
    /// <summary>Hold this long before a card appears, so crossing the grid never flickers.</summary>
    public const float Delay = 0.35f;

    /// <summary>
    /// How recently a card must have vanished for the next one to appear at once.
    /// </summary>
    public const float Grace = 0.5f;

    // Offset from the pointer so the card clears the cursor.
    private const float OffX = 14f, OffY = 18f;

    /// <summary>
    /// Maximum card width at 1x before prose wraps.
    /// </summary>
    private const float BaseMaxWidth = 300f;
    private static float MaxWidth => FabricUI.S(BaseMaxWidth);
    private const float PadX = 10f, PadY = 8f;

    /// <summary>The popup surface.</summary>
    private static readonly Color Plate = new(0.086f, 0.086f, 0.094f, 0.96f);
    private static readonly Color Edge  = new(0.255f, 0.255f, 0.278f, 1f);

    private static RectTransform _box, _content;
    private static KitTip _for;
    private static float _enteredAt;
    private static float _lastSeenAt = -99f;
    private static bool _shown;

    /// <summary>
    /// From KitTip.OnPointerEnter. Opens the card at once if another closed a moment
    /// ago — see <see cref="Grace"/>.
    /// </summary>
    internal static void Enter(KitTip tip)
    {
        Ensure();
        // A card still open when a new tip is entered counts as closed right now for the Grace
        // window.
        if (_shown) _lastSeenAt = Time.unscaledTime;   // the window counts from the close
        _for = tip;
        _enteredAt = Time.unscaledTime;
        // The old card is hidden first, so a Show below rebuilds the content for the new tip.
        Hide();
        // Example: a card closed at 10.0 and the pointer enters at 10.3; since 0.3 < 0.5, the card
        // shows at once. Otherwise Tick waits Delay from _enteredAt.
        if (Time.unscaledTime - _lastSeenAt < Grace) Show();
    }

    /// <summary>
    /// From KitTip.OnPointerExit.
    /// </summary>
    internal static void Exit(KitTip tip)
    {
        // An exit from a tip that is no longer current is ignored. Example: A's late exit arriving
        // after B's enter.
        if (_for != tip) return;
        if (_shown) _lastSeenAt = Time.unscaledTime;
        _for = null;
        Hide();
    }

    /// <summary>
    /// From the driver's Update, once per frame.
    /// </summary>
    internal static void Tick()
    {
        // The Unity null check also catches a destroyed tip. A card that was open this frame still
        // restarts the Grace window.
        if (_for == null || !_for.isActiveAndEnabled) { if (_shown) { _lastSeenAt = Time.unscaledTime; Hide(); } _for = null; return; }
        if (!_shown && Time.unscaledTime - _enteredAt >= Delay) Show();
        if (_shown) Place();
    }

    private static void Show()
    {
        if (_for == null || _box == null) return;
        // A tip may carry prose, subject rows, hints, or any two: an absent
        // block leaves no separator rule either side.
        bool hasText  = !string.IsNullOrEmpty(_for.Text);
        var hints     = _for.Hints;
        bool hasHints = hints != null && hints.Length > 0;
        var items     = _for.Items;
        bool hasItems = items != null && items.Length > 0;
        // With nothing to show, _shown stays false and the card stays hidden.
        if (!hasText && !hasHints && !hasItems) return;

        _box.gameObject.SetActive(true);
        // Destroy waits until the end of the frame. Deactivating first keeps the old children out
        // of this frame's forced layout rebuild.
        for (int i = _content.childCount - 1; i >= 0; i--)
        {
            var ch = _content.GetChild(i).gameObject;
            ch.SetActive(false);
            Object.Destroy(ch);
        }

        // Long copy wraps inside a cap instead of sizing the card; copy that
        // already fits one line keeps its own width.
        float wrap = MaxWidth - FabricUI.S(PadX * 2);
        // At 1x, wrap is 300 − 2×10 = 280. Prose that is 500 wide is pinned to 280 and wraps;
        // prose that is 120 wide stays at 120.
        if (hasText)
        {
            var body = KitParts.Label(_content, _for.Text, 14, GUIHelper.ColText, true);
            body.lineSpacing = 1.1f;
            body.horizontalOverflow = HorizontalWrapMode.Wrap;
            float want = Mathf.Min(body.preferredWidth, wrap);
            FabricUI.AddLayout(body.gameObject, want);
        }

        // Subject rows — under the prose, before the hints.
        if (hasItems)
        {
            if (hasText) Hairline();

            var rowsBox = FabricUI.CreateVerticalGroup(_content, "Items", 5f);
            foreach (var item in items)
            {
                var rowGo = FabricUI.CreateHorizontalGroup(rowsBox.transform, "Item", 6f);
                rowGo.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
                // A dot marks each row.
                KitDot.Create(rowGo.transform, 6f).Set(KitDotState.Full, GUIHelper.ColAccent);
                var title = KitParts.Label(rowGo.transform, item.Title, 13, GUIHelper.ColText);
                var why = KitParts.Label(rowGo.transform, item.Why, 13, GUIHelper.ColFaint, true);
                why.horizontalOverflow = HorizontalWrapMode.Wrap;
                // The 18 is the 6 dot plus two 6 gaps. Whatever width remains beside the title is
                // used, but never less than 80.
                float whyWrap = Mathf.Max(FabricUI.S(80f),
                    wrap - FabricUI.S(18) - title.preferredWidth);
                float whyWidth = Mathf.Min(why.preferredWidth, whyWrap);
                FabricUI.AddLayout(why.gameObject, whyWidth);
            }
        }

        if (hasHints)
        {
            // A hairline goes in only when a section sits above it.
            if (hasText || hasItems) Hairline();
            var rowsBox = FabricUI.CreateVerticalGroup(_content, "Rows", 5f);
            var caps = new List<RectTransform>();
            foreach (var h in hints)
            {
                var row = FabricUI.CreateHorizontalGroup(rowsBox.transform, "Row", 8f);
                row.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
                caps.Add(KitLegend.Caps(row.transform, h.Keys));
                KitParts.Label(row.transform, h.Verb, 13, GUIHelper.ColMuted);
            }

            // Give every caps column the widest one's width so the verbs line up.
            float slot = 0f;
            foreach (var c in caps)
            {
                // The caps were made this frame, so their preferred width is only valid after a
                // forced rebuild.
                LayoutRebuilder.ForceRebuildLayoutImmediate(c);
                slot = Mathf.Max(slot, LayoutUtility.GetPreferredWidth(c));
            }

            foreach (var c in caps)
            {
                float w = slot;
                // Every caps column is pinned to the widest one's width, so the verbs start on one
                // vertical line.
                FabricUI.AddLayout(c.gameObject, slot, -1f, w);
            }
        }

        // The fitter has to resize the box before Place reads sizeDelta.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_box);
        _shown = true;
        Place();
    }

    /// <summary>
    /// A hairline between card sections, indented with the content.
    /// </summary>
    private static void Hairline()
    {
        var wrap = FabricUI.CreateVerticalGroup(_content, "Rule", 0f,
            new RectOffset(0, 0, FabricUI.SI(7f), FabricUI.SI(8f)));
        var hair = new GameObject("Line", typeof(RectTransform));
        hair.transform.SetParent(wrap.transform, false);
        var hi = hair.AddComponent<Image>();
        hi.color = GUIHelper.ColBorder;
        hi.raycastTarget = false;
        float rule = Mathf.Max(1f, FabricUI.S(1f));
        FabricUI.AddLayout(hair, -1f, rule, -1f, rule);
    }

    // Re-renders the open card when its tip's content changes.
    internal static void Rebuild(KitTip tip)
    {
        // A card that is closed, or that belongs to another tip, is left alone.
        if (_for == tip && _shown) Show();
    }

    private static void Hide()
    {
        // Hide keeps _for, so Tick can still show the current tip once Delay has passed.
        if (_box != null) _box.gameObject.SetActive(false);
        _shown = false;
    }

    private static void Place()
    {
        var m = (Vector2)Input.mousePosition;
        Vector2 f = _box.sizeDelta;
        float x = m.x + FabricUI.S(OffX), y = m.y - FabricUI.S(OffY);
        // If the card would run off the right edge, it flips to the left side of the pointer.
        if (x + f.x > Screen.width) x = m.x - f.x - FabricUI.S(OffX);
        // The pivot is the top edge, so a card that would fall below the screen moves up until its
        // bottom sits 18 units above the pointer.
        if (y - f.y < 0) y = m.y + f.y + FabricUI.S(18);
        // The final clamp keeps the top-left corner inside the left and top screen edges.
        _box.anchoredPosition = new Vector2(Mathf.Max(0, x), Mathf.Min(Screen.height, y));
    }

    private static void Ensure()
    {
        if (_box != null) return;

        var parent = FabricUI.RootCanvas.transform;

        // Parent-covering, non-blocking, sorted above everything else.
        var root = new GameObject("KitTooltipLayer", typeof(RectTransform));
        root.transform.SetParent(parent, false);
        FabricUI.SetStretch(root.GetComponent<RectTransform>(), 0, 0, 0, 0);
        var canvas = root.AddComponent<Canvas>();
        canvas.overrideSorting = true;
        // The override sorting order puts the card above canvases under this root that have a
        // lower order.
        canvas.sortingOrder = 30000;
        // The driver sits on the layer root, which never deactivates, so Tick keeps running while
        // the box is hidden.
        root.AddComponent<KitTooltipDriver>();

        var box = FabricUI.CreateVerticalGroup(root.transform, "KitTooltip", 0f,
            new RectOffset(FabricUI.SI(PadX), FabricUI.SI(PadX), FabricUI.SI(7f), FabricUI.SI(PadY)));
        var fit = box.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Rooted at the screen origin and sized by a ContentSizeFitter. The pivot
        // is the box's top-left, so Place writes that corner's position.
        _box = box.GetComponent<RectTransform>();
        // With the anchor at the bottom-left of the layer and the pivot at the box's top-left,
        // anchoredPosition is the card's top-left corner.
        _box.anchorMin = _box.anchorMax = Vector2.zero;
        _box.pivot = new Vector2(0, 1);

        float bx = FabricUI.S(18f), by = FabricUI.S(6f);
        // Shadow first, so it sits under the plate, lowered a little.
        var shade = KitParts.Layer(box.transform, "Shadow",
            KitSprites.SoftShadow(FabricUI.SI(6f), FabricUI.SI(18f)),
            new Color(0f, 0f, 0f, 0.45f), true, true);
        // At 1x the shadow reaches 18 beyond each edge and is moved down by 6.
        shade.rectTransform.offsetMin = new Vector2(-bx, -bx - by);
        shade.rectTransform.offsetMax = new Vector2(bx, bx - by);
        // Rounded plate with a 1px border.
        var plate = KitParts.Layer(box.transform, "Plate",
            FabricUI.CreateRoundedSprite(FabricUI.SI(6f),
                FabricUI.SI(16f)), Plate, true, true);
        FabricUI.AddBorder(plate.gameObject, Edge, 6, 1);

        _content = FabricUI.CreateVerticalGroup(box.transform, "Content", 0f).transform as RectTransform;
        // The box starts hidden. Only Show activates it.
        box.SetActive(false);
    }
}

/// <summary>
/// Ticks the tooltip layer once per frame.
/// </summary>
internal class KitTooltipDriver : MonoBehaviour
{
    private void Update() => KitTooltipLayer.Tick();
}
