using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit;

// Fits flexible labels into the width a row's other children leave free. Labels are fitted in
// the order they were added, each taking up to its preferred width from what remains; a label
// whose room falls below its hideBelow width is blanked instead. Optionally a cut label carries
// its full text as a tooltip. The pass runs whenever the row's width or a label's text changes.
public sealed class KitFit : MonoBehaviour
{
    private sealed class Item
    {
        public Text  Text;
        public LayoutElement Layout;
        public string Full = "";
        public float HideBelow;
        public bool Tip;
    }

    private readonly List<Item> _items = new();
    private readonly List<GameObject> _optional = new();
    /// <summary>Width kept free beyond what the row's children ask, before optional pieces drop.</summary>
    public float Reserve;
    private float _width = -1f;
    private bool  _dirty = true;

    /// <summary>
    /// Reuses an existing fitter, so a row has at most one.
    /// </summary>
    public static KitFit On(GameObject row)
    {
        var f = row.GetComponent<KitFit>();
        return f != null ? f : row.AddComponent<KitFit>();
    }

    // Below hideBelow the label is blanked. tipWhenCut shows the full text as a tooltip when cut.
    public KitFit Add(Text text, float hideBelow = 0f, bool tipWhenCut = false)
    {
        KitParts.Clip(text);
        if (tipWhenCut) text.raycastTarget = true;
        _items.Add(new Item
        {
            Text = text, HideBelow = FabricUI.S(hideBelow), Tip = tipWhenCut,
            Full = text.text ?? "",
            Layout = FabricUI.AddLayout(text.gameObject, -1, -1, -1, -1, -1f),
        });
        _dirty = true;
        return this;
    }

    /// <summary>A piece hidden whole when the row is short of room; pieces drop in the order they were added.</summary>
    public KitFit AddOptional(GameObject piece)
    {
        _optional.Add(piece);
        _dirty = true;
        return this;
    }

    /// <summary>Change an item's full text; the next layout pass refits it.</summary>
    public void Set(Text text, string full)
    {
        foreach (var it in _items)
        {
            if (it.Text != text) continue;
            // Null counts as empty, and unchanged text doesn't force a refit. A label that was
            // never added is ignored.
            if (it.Full != (full ?? ""))
            {
                it.Full = full ?? "";
                _dirty = true;
            }
            return;
        }
    }

    /// <summary>Refit on the next pass even if the row's width didn't change.</summary>
    public void Invalidate() => _dirty = true;

    private void LateUpdate()
    {
        var w = ((RectTransform)transform).rect.width;
        // Approximately keeps float jitter in the width from refitting every frame.
        if (!_dirty && Mathf.Approximately(w, _width)) return;
        Fit(w);
    }

    private void Fit(float w)
    {
        _width = w;
        _dirty = false;
        // Full text goes back first so preferredWidth below measures the whole string. Before
        // layout, labels keep their full text.
        foreach (var it in _items) it.Text.text = it.Full;
        foreach (var piece in _optional) piece.SetActive(true);
        if (w <= 1f) return;   // not laid out yet
        var horizontalGroup = GetComponent<HorizontalLayoutGroup>();
        foreach (var piece in _optional)
        {
            var need = horizontalGroup != null ? horizontalGroup.padding.horizontal : 0f;
            foreach (Transform child in transform)
                if (child.gameObject.activeSelf && !IsItem(child))
                    need += LayoutUtility.GetPreferredWidth((RectTransform)child) + (horizontalGroup != null ? horizontalGroup.spacing : 0f);
            if (need + Reserve <= w) break;
            piece.SetActive(false);
        }

        // Width the other children ask for.
        var horizontal = GetComponent<HorizontalLayoutGroup>();
        var room = horizontal != null ? horizontal.padding.horizontal : 0f;
        var placed = 0;
        foreach (Transform child in transform)
        {
            // Inactive children and those that ignore layout are skipped. Fitted labels still
            // count towards spacing, but not their width, because this pass sets that width.
            if (!child.gameObject.activeSelf) continue;
            var le = child.GetComponent<LayoutElement>();
            if (le != null && le.ignoreLayout) continue;
            placed++;
            var item = IsItem(child);
            if (!item) room += LayoutUtility.GetPreferredWidth((RectTransform)child);
        }
        if (horizontal != null && placed > 1) room += horizontal.spacing * (placed - 1);

        // Example: width 300, padding 16, one 20-wide icon and two labels (three placed, spacing 8
        // adds 16) gives room 52 and left 300 - 52 - 1 = 247.
        var left = Mathf.Max(0f, w - room - 1f);   // 1px left for the rounding at the clip edge
        foreach (var it in _items)
        {
            if (!it.Text.gameObject.activeSelf) continue;
            // Each label takes no more than it needs, so what it leaves passes to the next label.
            var avail = Mathf.Min(it.Text.preferredWidth + 1f, left);
            if (it.Full.Length == 0 || avail < it.HideBelow)
            {
                it.Text.text = "";
                // A blanked label takes zero width, leaving its share to later labels.
                avail = 0f;
            }
            else
            {
                KitText.Fit(it.Text, it.Full, avail);
            }
            if (it.Tip)
                KitTip.Set(it.Text.gameObject, it.Text.text != it.Full ? it.Full : null);
            // Setting both min and preferred makes the layout group give exactly this width.
            it.Layout.minWidth = it.Layout.preferredWidth = avail;
            left -= avail;
        }
    }

    private bool IsItem(Transform child)
    {
        foreach (var it in _items)
            if (it.Text.transform == child) return true;
        return false;
    }
}

/// <summary>
/// A clickable header row: an optional lead glyph, a title, an optional icon beside a right-hand
/// value, and a chevron that turns over when the section is open.
/// </summary>
public sealed class KitFold
{
    private bool _enabled = true;
    private UnityEngine.UI.Text _title, _right;
    private UnityEngine.UI.Image _lead, _icon, _chevron;
    private UnityEngine.UI.Button _button;
    private KitValue _turn;
    public System.Action OnToggle;
    public GameObject Root { get; private set; }
    public bool Open { get; private set; }

    public static KitFold Create(Transform parent, string name, System.Action onToggle = null)
    {
        var f = new KitFold();
        f.Root = FabricUI.CreateHorizontalGroup(parent, name, 8f);
        f.OnToggle = onToggle;
        f.Root.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        // Sizes are controlled but not force-expanded, so only flexible children take the spare
        // width.
        f.Root.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>().childControlWidth = f.Root.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>().childControlHeight = true;
        f.Root.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>().childForceExpandWidth = f.Root.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>().childForceExpandHeight = false;
        FabricUI.AddLayout(f.Root, -1, FabricUI.S(28), -1, FabricUI.S(28));
        var bg = f.Root.AddComponent<UnityEngine.UI.Image>();
        // The clear image gives the button a raycast target across the whole row.
        bg.color = Color.clear;
        f._button = f.Root.AddComponent<UnityEngine.UI.Button>();
        f._button.transition = UnityEngine.UI.Selectable.Transition.None;
        // A disabled header swallows clicks but stays interactable.
        f._button.onClick.AddListener(() => { if (f._enabled) f.OnToggle?.Invoke(); });

        f._lead = Icon(f.Root.transform, "Lead", 12);
        // Hidden until SetLead supplies a sprite.
        f._lead.gameObject.SetActive(false);
        f._title = FabricUI.CreateText(f.Root.transform, "Title", "", 13, GUIHelper.ColAccent,
            TextAnchor.MiddleLeft).GetComponent<UnityEngine.UI.Text>();
        f._title.fontStyle = FontStyle.Bold;
        FabricUI.AddLayout(f._title.gameObject, flexibleWidth: 1);
        // The section's own glyph beside the right-hand value, in the value's colour; hidden
        // when there is none.
        f._icon = Icon(f.Root.transform, "Icon", 14);
        f._right = FabricUI.CreateText(f.Root.transform, "Right", "", 14, GUIHelper.ColMuted, TextAnchor.MiddleLeft)
            .GetComponent<UnityEngine.UI.Text>();
        f._chevron = Icon(f.Root.transform, "Chevron", 16);
        f._chevron.sprite = KitAssets.PanelIcon("chevron-down");
        f._chevron.color = GUIHelper.ColMuted;
        var crt = f._chevron.rectTransform;
        // Turns the chevron half a turn between shut and open.
        f._turn = new KitValue(0f, v => { if (crt != null) crt.localEulerAngles = new Vector3(0, 0, 180 * v); });
        return f;
    }

    public void Set(string title, string right, Color rightColor, Sprite icon, bool open, bool enabled = true)
    {
        _enabled = enabled;
        // A disabled section always shows as shut, whatever open says.
        var o = open && enabled;
        // Animates only on a change, so calling Set every frame doesn't restart the turn.
        if (o != Open) _turn.To(o ? 1f : 0f, 0.12f, KitEase.Out);
        Open = o;
        _title.text = title;
        _right.text = right;
        _right.color = rightColor;
        _icon.gameObject.SetActive(icon != null);
        if (icon != null)
        {
            _icon.sprite = icon;
            _icon.color = rightColor;
        }
        _chevron.color = enabled ? GUIHelper.ColMuted : GUIHelper.ColFaint;
    }

    /// <summary>
    /// A quieter header: bold title in muted ink with slight letter spacing.
    /// </summary>
    public KitFold QuietStyle()
    {
        _title.fontSize = FabricUI.FontSize(13);
        _title.fontStyle = FontStyle.Bold;
        _title.color = GUIHelper.ColMuted;
        KitLetterSpacing.Set(_title, 0.04f);
        return this;
    }

    // Faint band behind a section header.
    private static readonly Color BandInk = new(1f, 1f, 1f, 0.04f);

    public KitFold BandStyle()
    {
        _title.fontSize = FabricUI.FontSize(14);
        _title.fontStyle = FontStyle.Bold;
        _title.color = GUIHelper.ColText;
        KitLetterSpacing.Set(_title, 0.04f);
        var img = Root.GetComponent<Image>();
        // Gives the row's clear background image a rounded band.
        img.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(4), FabricUI.SI(16));
        img.type = Image.Type.Sliced;
        img.color = BandInk;
        // A thin hairline along the bottom of the band, outside the row's layout.
        var rule = new GameObject("Rule", typeof(RectTransform));
        rule.transform.SetParent(Root.transform, false);
        var line = rule.AddComponent<Image>();
        line.color = new Color(1, 1, 1, 0.10f);
        line.raycastTarget = false;
        FabricUI.AddLayout(rule, -1, -1, -1, -1, -1, -1, true);
        var lrt = (RectTransform)rule.transform;
        lrt.anchorMin = Vector2.zero;
        lrt.anchorMax = new(1, 0);
        lrt.pivot = new(.5f, 0);
        lrt.offsetMin = Vector2.zero;
        // At least 1 unit tall so the hairline survives small scales.
        lrt.offsetMax = new(0, Mathf.Max(1f, FabricUI.S(1)));
        return this;
    }

    /// <summary>
    /// A panel header: larger plain title in text ink; the right-hand value takes the spare width.
    /// </summary>
    public KitFold PanelStyle()
    {
        _title.fontSize = FabricUI.FontSize(16);
        _title.fontStyle = FontStyle.Normal;
        _title.color = GUIHelper.ColText;
        // The title stops stretching and the right-hand value takes the spare width instead.
        FabricUI.AddLayout(_title.gameObject, flexibleWidth: 0);
        FabricUI.AddLayout(_right.gameObject, flexibleWidth: 1);
        return this;
    }

    /// <summary>
    /// Leads the row with a glyph in the given colour; hidden when no sprite is given.
    /// </summary>
    public void SetLead(Sprite sprite, Color color)
    {
        _lead.gameObject.SetActive(sprite != null);
        if (sprite == null) return;
        _lead.sprite = sprite;
        _lead.color = color;
    }

    private static UnityEngine.UI.Image Icon(Transform parent, string name, float size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<UnityEngine.UI.Image>();
        img.preserveAspect = true;
        img.raycastTarget = false;
        // Fixed min and preferred sizes keep the layout group from resizing icons.
        FabricUI.AddLayout(go, FabricUI.S(size), FabricUI.S(size), FabricUI.S(size), FabricUI.S(size));
        return img;
    }
}
