/*
 * Shows a list of T2D log rows in one of two views, and keeps it current each time Refresh is
 * called again. Build creates the header, the view switch, a hint line, the list and an
 * empty-state label once. After that, every Refresh reads T2DLog afresh: the atlas view copies the
 * log entries and an opacity for each row, and the new-sprites view copies the arrivals. Each view
 * keeps a marker of the set it last laid out (_sig or _newVersion). It calls SetItems only when
 * that marker changes, and otherwise calls Rebind, which reruns BindRow on the existing rows.
 * MakeRow and BindRow are the list's row factory and binder, and clicking a bound row selects its
 * texture in T2DTextureController and switches to the T2D browser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Stitchwork.GUI.Kit;
using Stitchwork.GUI.Pillars;
using Stitchwork.Util;
using Loc = Stitchwork.Util.Loc;

namespace Stitchwork.GUI
{
    /// <summary>
    /// The live T2D texture trigger log. Two tabs. "New sprites" keeps a persistent row for every sprite
    /// the game put on screen, with its age, so you can play normally and look back over what appeared.
    /// "Atlases" is the raw fetch log, where entries past the newest ones fade out. Clicking a row opens
    /// it in the T2D texture browser.
    /// </summary>
    internal static class T2DLogPanel
    {
        /// <summary>
        /// Atlas rows at index 0 to 19 stay fully opaque, and from index 20 on each takes its
        /// opacity from its own fade over FadeSeconds. Both values are also handed to
        /// T2DLog.UpdateEntryLifecycle.
        /// </summary>
        const int MaxVisible = 20;
        const float FadeSeconds = 8f;

        static UnityEngine.UI.Text _count;
        static UnityEngine.UI.Text _empty;
        static UnityEngine.UI.Text _hint;
        static KitList _list;
        /// <summary>
        /// _rows and _alpha are parallel lists: index i of each describes the same atlas row.
        /// Refresh rebuilds them together and BindRow reads them by row index.
        /// </summary>
        static readonly List<T2DLog.T2DLogEntry> _rows = new List<T2DLog.T2DLogEntry>();
        static readonly List<float> _alpha = new List<float>();
        /// <summary>
        /// The pipe-joined raw texture names of the atlas rows last passed to SetItems. Null forces
        /// the next Refresh to lay the list out again.
        /// </summary>
        static string _sig;

        const int ViewNew = 0;
        const int ViewAtlases = 1;
        static int _view;
        /// <summary>
        /// The ArrivalVersion last laid out. The value -1 forces a reset, the same way a null _sig
        /// does.
        /// </summary>
        static int _newVersion = -1;
        static readonly List<T2DLog.Arrival> _newRows = new List<T2DLog.Arrival>();

        const float RowH = 36f;  // shared row height; both models size their rows to this
        const float AgeW = 44f;

        internal static void Build(Transform col)
        {
            // Clearing both markers makes the first Refresh call SetItems on the new list rather
            // than Rebind rows that do not exist yet.
            _sig = null; _newVersion = -1;

            var header = KitParts.Row(col, "Header", 8f);
            KitParts.Label(header, Loc.T("T2D trigger log"), 16, GUIHelper.ColText);
            _count = KitParts.Label(header, "", 16, GUIHelper.ColFaint);
            new GameObject("Spacer", typeof(RectTransform)).transform.SetParent(header, false);
            // The empty spacer takes the flexible width, which pushes the Clear button to the
            // right end of the header.
            FabricUI.AddLayout(header.GetChild(header.childCount - 1).gameObject, 0f, -1f, -1f, -1f, 1f);
            // Clear empties only the source behind the current view, either the arrivals or the
            // atlas log, then refreshes so the count and the list update at once.
            KitButton.Create(header, "Clear", Loc.T("Clear"), () => { if (_view == ViewNew) T2DLog.ClearArrivals(); else T2DLog.ClearLog(); Refresh(); },
                KitVariant.Ghost, KitSize.Small);

            KitSegmented.Create(col, new[] { Loc.T("New sprites"), Loc.T("Atlases") }, _view, i =>
            {
                // Switching view resets both markers, because the list must be rebuilt with rows
                // of the other kind.
                _view = i; _sig = null; _newVersion = -1; Refresh();
            }, true);

            _hint = KitParts.Label(col, "", 14, GUIHelper.ColFaint, true);

            _list = KitList.Create(col, "Entries", MakeRow, BindRow);
            _empty = KitParts.Label(col, Loc.T("No T2D textures triggered yet."), 14, GUIHelper.ColFaint, true);

            Refresh();
        }

        internal static void Refresh()
        {
            if (_list == null) return;
            if (_view == ViewNew) { RefreshNew(); return; }
            _hint.text = Loc.T("Click an entry to jump to it in T2D Textures.");

            // The lifecycle update runs first, so the copy below sees the entry set after
            // MaxVisible and FadeSeconds have been applied to it.
            T2DLog.UpdateEntryLifecycle(MaxVisible, FadeSeconds);
            _rows.Clear(); _alpha.Clear();
            for (int i = 0; i < T2DLog.EntryCount; i++)
            {
                var e = T2DLog.Entry(i);
                _rows.Add(e);
                _alpha.Add(i < MaxVisible ? 1f : e.GetFadeOpacity(FadeSeconds));
            }

            _count.text = "(" + _rows.Count + ")";
            _list.gameObject.SetActive(_rows.Count > 0);
            _empty.gameObject.SetActive(_rows.Count == 0);

            // A fixed size, so no measuring. Only reset the items when the entry set changes; otherwise
            // rebind, which still updates the alpha of fading entries.
            var sig = string.Join("|", _rows.Select(r => r.RawTexName));
            // For entries named A then B the signature is "A|B". The same names in the same order
            // count as unchanged, so only a rebind happens.
            if (sig != _sig)
            {
                _sig = sig;
                var kinds = new List<int>(_rows.Count);
                var heights = new List<float>(_rows.Count);
                for (int i = 0; i < _rows.Count; i++) { kinds.Add(KindAtlas); heights.Add(FabricUI.S(RowH)); }
                _list.SetItems(kinds, heights);
            }
            else _list.Rebind();
        }

        /// <summary>
        /// The atlas view gives every row KindAtlas and the new-sprites view gives every row
        /// KindNew. MakeRow adds the Age label only for KindNew.
        /// </summary>
        const int KindAtlas = 0, KindNew = 1;

        // The New sprites model. Every sprite that arrived, in order, and it stays.
        static void RefreshNew()
        {
            _hint.text = Loc.T("Do the move or cast the skill now. Each sprite that appears gets a row, and the row stays. Click one to open it in T2D Textures.");
            // The empty label stays hidden in this view, so with no arrivals the list is hidden
            // too and only the hint shows.
            _empty.gameObject.SetActive(false);

            _count.text = "(" + T2DLog.ArrivalCount + ")";
            _list.gameObject.SetActive(T2DLog.ArrivalCount > 0);

            // Reset the items only when something arrived. Otherwise rebind to refresh the ages.
            if (T2DLog.ArrivalVersion != _newVersion)
            {
                _newVersion = T2DLog.ArrivalVersion;
                _newRows.Clear();
                for (int i = 0; i < T2DLog.ArrivalCount; i++) _newRows.Add(T2DLog.ArrivalAt(i));

                var kinds = new List<int>(_newRows.Count);
                var heights = new List<float>(_newRows.Count);
                for (int i = 0; i < _newRows.Count; i++) { kinds.Add(KindNew); heights.Add(FabricUI.S(RowH)); }
                _list.SetItems(kinds, heights);
            }
            else _list.Rebind();
        }

        // Clipping rather than measuring.
        static RectTransform MakeRow(int kind, Transform parent)
        {
            // In new-sprite rows the label and the age sit 8 units apart, while atlas rows hold
            // only the label.
            var row = FabricUI.CreateHorizontalGroup(parent, "Entry", kind == KindNew ? 8f : 0f,
                new RectOffset(FabricUI.SI(8f), FabricUI.SI(8f), FabricUI.SI(7f), FabricUI.SI(7f)));
            KitParts.SelectableRow(row);
            // The CanvasGroup carries the row opacity that BindRow sets, which fades atlas entries
            // past the first MaxVisible.
            row.AddComponent<CanvasGroup>();

            // Label first, taking the flexible width.
            var title = KitParts.Label(row.transform, "", 16, GUIHelper.ColText);
            title.gameObject.name = "Label";
            KitParts.Clip(title);
            FabricUI.AddLayout(title.gameObject, 0f, -1f, -1f, -1f, 1f);

            if (kind == KindNew)
            {
                // The trailing age, so you can compare sprites by how recently each arrived.
                var age = KitParts.Label(row.transform, "", 14, GUIHelper.ColFaint);
                age.gameObject.name = "Age";
                age.alignment = TextAnchor.MiddleRight;
                // The age is fixed at AgeW, so the age column lines up across rows while the label
                // takes the rest of the width.
                FabricUI.AddLayout(age.gameObject, FabricUI.S(AgeW), -1f, FabricUI.S(AgeW), -1f);
            }

            return row.transform as RectTransform;
        }

        static void BindNewRow(RectTransform row, int i)
        {
            var a = _newRows[i];
            var txt = row.Find("Label").GetComponent<UnityEngine.UI.Text>();
            // The game's own sprite name is the readable one, so it goes first.
            string desc = string.IsNullOrEmpty(a.SpriteName) ? a.CleanTexName : (a.SpriteName + "  ·  " + a.CleanTexName);
            // The 68 reserved covers the 44-wide age column, the 8 spacing and 8 padding on each
            // side, so the fitted label stops before the age. While the row has no width yet (w at
            // most 1), the full text is set unfitted.
            float w = row.rect.width - FabricUI.S(68f);
            if (w > 1f) KitText.Fit(txt, desc, w); else txt.text = desc;
            // Ages are whole seconds, floored: with Arrived at 100.4 and the clock at 112.9 the
            // row shows "12 s". Each Rebind from RefreshNew reruns this line, which is how the
            // ages advance.
            row.Find("Age").GetComponent<UnityEngine.UI.Text>().text = Mathf.FloorToInt(Time.realtimeSinceStartup - a.Arrived) + " s";
            row.GetComponent<CanvasGroup>().alpha = 1f;

            // Captured by value, so the click handler does not depend on the row index.
            string rawTex = a.RawTexName;
            string sprite = a.SpriteName;
            row.GetComponent<KitClickable>().Click = () => { T2DTextureController.SelectEntry(rawTex, sprite); GraphicsPillar.SwitchToT2DBrowser(); };
        }

        static void BindRow(RectTransform row, int i)
        {
            // Every row in the new-sprites view was made as KindNew, so BindNewRow can rely on
            // finding its Age child.
            if (_view == ViewNew) { BindNewRow(row, i); return; }

            var a = _rows[i];
            var txt = row.Find("Label").GetComponent<UnityEngine.UI.Text>();
            string raw = T2DLog.Label(a);
            // The 16 reserved is the 8-unit padding on each side of an atlas row.
            float w = row.rect.width - FabricUI.S(16f);
            if (w > 1f) KitText.Fit(txt, raw, w); else txt.text = raw;
            // This is the opacity Refresh computed for this index, so a rebind without a new
            // SetItems still advances the fade.
            row.GetComponent<CanvasGroup>().alpha = _alpha[i];

            // Captured by value, so the click handler does not depend on the row index.
            string rawTex = a.RawTexName;
            string sprite = a.LastSpriteName;
            row.GetComponent<KitClickable>().Click = () => { T2DTextureController.SelectEntry(rawTex, sprite); GraphicsPillar.SwitchToT2DBrowser(); };
        }
    }
}
