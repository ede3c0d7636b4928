using System;
using System.Linq;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
    /// <summary>
    /// A modal that takes the screen. A veil under it, a card, a row or tile per answer, and a
    /// footer with the keys. A click on the veil cancels.
    /// </summary>
    public static class KitDialog
    {
        /// <summary>
        /// One answer. Run may be null, in which case picking it only closes the dialog.
        /// </summary>
        public sealed class Option
        {
            public string Title;
            public string Detail;
            public bool Danger;
            /// <summary>
            /// -1 means no tab. Any index outside TabIdentity gets plain text, surface and border
            /// colours, and only a negative index skips the icon lookup.
            /// </summary>
            public int Tab = -1;
            public Action Run;
        }

        /// <summary>
        /// A field on the dialog, read back into <see cref="Value"/> whichever option is picked.
        /// </summary>
        public sealed class TextInput
        {
            public string Label;
            public string Placeholder;
            public string Value;
            /// <summary>
            /// Set by Show for every input. Typing and Choose read it, so neither works on a
            /// TextInput that has not been through Show.
            /// </summary>
            internal InputField Field;
        }

        const string Holder = "dialog";

        /// <summary>
        /// A held sheet is never cleared by Close. It stops counting once destroyed because Unity's
        /// == treats a destroyed object as null.
        /// </summary>
        public static bool Open => _root != null || _sheet != null;

        static GameObject _root;
        static Option[] _options;
        static TextInput[] _inputs;

        /// <summary>
        /// A sheet that counts as an open dialog for as long as it lives.
        /// </summary>
        public static void HoldFor(GameObject sheet) => _sheet = sheet;
        static GameObject _sheet;

        /// <summary>How long a pick is held when the dialog sets no hold of its own.</summary>
        internal const float HoldSeconds = 0.10f;

        /// <summary>Long enough to read what the modal wants before pressing Enter.</summary>
        public const float ShortHold = 0.5f;
        static RectTransform[] _fills;
        static KitDialogHem[] _hems;
        /// <summary>
        /// Zero means no hold of its own. Clicks then pick at once, but keys still hold for
        /// HoldSeconds through HoldTime.
        /// </summary>
        static float _hold;
        static Action _cancel;

        /// <summary>
        /// For example, hold 0 gives 0.10 s, and hold 0.5 gives 0.5 s.
        /// </summary>
        internal static float HoldTime => _hold > 0f ? _hold : HoldSeconds;

        /// <summary>
        /// inputs: fields read back into <see cref="TextInput.Value"/> whichever option is
        /// picked.
        ///
        /// hold: how long a pick must be held. Zero lets a click pick at once.
        ///
        /// cards: a tile per answer, laid side by side, instead of a row each.
        /// </summary>
        public static void Show(string title, string context, Option[] options,
            string enterVerb, Action onCancel = null, TextInput[] inputs = null, bool cards = false, float hold = 0f)
        {
            UiDiagnostics.Note($"dialog '{title}'");
            // Must come first, since Close nulls every field assigned below. A dialog replaced
            // this way never runs its onCancel.
            Close();
            _options = options;
            _inputs = inputs;
            // One slot per answer, by index. options must not be null.
            _fills = new RectTransform[options.Length];
            _hems = new KitDialogHem[options.Length];
            _cancel = onCancel;
            // Set before the rows are built, because Pickable reads it to choose between click and
            // hold.
            _hold = hold;

            _root = new GameObject("KitDialog", typeof(RectTransform));
            _root.transform.SetParent(FabricUI.RootCanvas.transform, false);
            // Last sibling, so it draws over everything else on the root canvas.
            _root.transform.SetAsLastSibling();
            FabricUI.SetStretch((RectTransform)_root.transform);

            var veil = _root.AddComponent<Image>();
            veil.color = new Color(0f, 0f, 0f, 0.45f);
            var veilClick = _root.AddComponent<KitClickable>();
            veilClick.Click = Cancel;
            // On the root, so it goes with the dialog. KitDialogPress finds it with
            // GetComponentInParent.
            _root.AddComponent<KitDialogDriver>();

            // The card fits its content's height; its width is fixed, wider for tiles.
            var card = FabricUI.CreateVerticalGroup(_root.transform, "Card", 10f,
                new RectOffset(FabricUI.SI(20f), FabricUI.SI(20f), FabricUI.SI(18f), FabricUI.SI(16f)));
            var rt = (RectTransform)card.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            // Height 0 is left for the ContentSizeFitter to set.
            rt.sizeDelta = new Vector2(FabricUI.S(cards ? 640f : 580f), 0f);
            card.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Rounded rather than a flat slab. A square-cornered slab of one colour reads as a
            // debug panel dropped onto the page, and the real cards around it are all rounded.
            var bg = card.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(8f), FabricUI.SI(20f));
            bg.type = Image.Type.Sliced;
            bg.color = GUIHelper.ColSurface;
            card.AddComponent<KitPageSink>();
            FabricUI.AddBorder(card, GUIHelper.ColBorderHi, 8, 1);

            // The shadow sits behind the card and follows it.
            var shadow = new GameObject("Shadow", typeof(RectTransform));
            shadow.transform.SetParent(_root.transform, false);
            // Takes the card's index, which pushes the card one place later, so the shadow draws
            // behind it.
            shadow.transform.SetSiblingIndex(card.transform.GetSiblingIndex());
            var satin = shadow.AddComponent<Image>();
            satin.sprite = KitSprites.SoftShadow(FabricUI.SI(8f), FabricUI.SI(48f));
            satin.type = Image.Type.Sliced;
            satin.color = new Color(0f, 0f, 0f, 0.6f);
            // Ignores raycasts, so the margin around the card still belongs to the veil under the
            // pointer.
            satin.raycastTarget = false;
            shadow.AddComponent<KitDialogShadow>().Card = rt;

            // Both title and prose wrap, because a clipped line is not readable.
            var heading = KitParts.Label(card.transform, title, 18, GUIHelper.ColText, true);
            heading.fontStyle = FontStyle.Bold;

            var prose = KitParts.Label(card.transform, KitParts.MarkPaths(context),
                14, GUIHelper.ColMuted, true);
            // Descenders off the line above, for the same reason as every other wrapped label
            // on the page.
            prose.lineSpacing = 1.15f;

            foreach (var field in inputs ?? Array.Empty<TextInput>())
            {
                // Each field gets its label above it.
                KitParts.Label(card.transform, field.Label, 13, GUIHelper.ColMuted, false);
                // A null placeholder becomes empty text. The field starts from the caller's Value.
                field.Field = KitParts.Field(card.transform, field.Label, field.Placeholder ?? "", field.Value);
            }

            if (cards)
            {
                // Tiles side by side, aligned to the top and stretched to one height.
                var line = FabricUI.CreateHorizontalGroup(card.transform, "Choices", 10f);
                var hLayout = line.GetComponent<HorizontalLayoutGroup>();
                hLayout.childAlignment = TextAnchor.UpperLeft;
                // Forced height expansion gives every tile one height.
                hLayout.childForceExpandHeight = true;
                for (int i = 0; i < options.Length; i++)
                    _fills[i] = ChoiceCard(line.transform, options[i], i, out _hems[i]);
            }
            else
            {
                // In row mode _hems stays all null, and ShowHold checks for that.
                for (int i = 0; i < options.Length; i++)
                    _fills[i] = OptionRow(card.transform, options[i], i);
            }

            // Said once, under the answers, when a pick has to be held.
            if (hold > 0f)
                KitParts.Label(card.transform, Loc.T("Hold a choice to confirm it."), 13, GUIHelper.ColFaint, true);

            var row = KitParts.Row(card.transform, "Footer");
            Footer(row, enterVerb);
            KitButton.Create(row, "Cancel", Loc.T("Cancel"), Cancel, KitVariant.Default, KitSize.Small);

            // Paired under the same key with RestoreEventSystem in Close.
            FabricUI.MakeEventSystemCurrent(Holder);
        }

        static RectTransform OptionRow(Transform parent, Option o, int index)
        {
            // The first answer is the one Enter holds, so it alone gets the confirm tint and edge
            // bar.
            bool first = index == 0;

            // A row: title and keycap on one line, the detail under them.
            var line = FabricUI.CreateVerticalGroup(parent, "Option", 3f, new RectOffset(FabricUI.SI(14f), FabricUI.SI(12f), FabricUI.SI(10f), FabricUI.SI(10f)));
            var bg = line.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(6f), FabricUI.SI(16f));
            bg.type = Image.Type.Sliced;
            bg.color = GUIHelper.ColSurface2;
            FabricUI.AddBorder(line, GUIHelper.ColBorderHi, 6, 1);
            KitHover.Attach(line);
            Pickable(line, o, index);

            var fill = HoldFill(line.transform, bg.sprite, first
                ? new Color(GUIHelper.ColConfirm.r, GUIHelper.ColConfirm.g, GUIHelper.ColConfirm.b, 0.22f)
                : o.Danger ? new Color(GUIHelper.ColDanger.r, GUIHelper.ColDanger.g, GUIHelper.ColDanger.b, 0.22f)
                : new Color(1f, 1f, 1f, HoldSeconds));

            if (first)
                KitParts.EdgeBar(line.transform, "Default", GUIHelper.ColConfirm);

            var head = KitParts.Row(line.transform, "Head");
            var title = KitParts.Label(head, o.Title, 16, o.Danger ? GUIHelper.ColDangerText : GUIHelper.ColText, true);
            title.fontStyle = FontStyle.Bold;
            FabricUI.AddLayout(title.gameObject, 0f, -1f, -1f, -1f, 1f, -1f, false);

            // Only answers 1 to 9 get a keycap, matching the digits the driver reads. Later
            // answers are pick-by-pointer only.
            if (index < 9)
                KitKeycap.Create(head, (index + 1).ToString(), false);

            var detail = KitParts.Label(line.transform, KitParts.MarkPaths(o.Detail), 14, GUIHelper.ColMuted, true);
            detail.lineSpacing = 1.1f;

            return fill;
        }

        /// <summary>
        /// A tile in the colours of the answer's tab. Returns its hold fill; the hem, if the tab
        /// has a stitch, comes out.
        /// </summary>
        static RectTransform ChoiceCard(Transform parent, Option o, int index, out KitDialogHem hem)
        {
            // Bounds-checked, so a negative or too-large tab falls back to plain colours instead
            // of throwing.
            var tab = o.Tab >= 0 && o.Tab < GUIHelper.TabIdentity.Length
                ? GUIHelper.TabIdentity[o.Tab]
                : (ink: GUIHelper.ColText, plate: GUIHelper.ColSurface2, seam: GUIHelper.ColBorder);

            // The tab's plate is the tile's colour, its ink the mark, the wash and the hem.
            var card = FabricUI.CreateVerticalGroup(parent, "Choice", 8f,
                new RectOffset(FabricUI.SI(16f), FabricUI.SI(16f), FabricUI.SI(14f), FabricUI.SI(14f)));
            // Tiles share the line's width.
            FabricUI.AddLayout(card, 0f, -1f, -1f, -1f, 1f, -1f, false);
            var bg = card.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(8f), FabricUI.SI(20f));
            bg.type = Image.Type.Sliced;
            // The plate of the tab this is about, so the tile reads as that tab.
            bg.color = tab.plate;
            FabricUI.AddBorder(card, GUIHelper.ColBorderHi, 8, 1);
            KitHover.Attach(card);
            Pickable(card, o, index);

            // A wash in the tab's ink, grown across the tile by the hold.
            var fill = HoldFill(card.transform, bg.sprite,
                new Color(tab.ink.r, tab.ink.g, tab.ink.b, 0.16f));

            if (index == 0)
                KitParts.EdgeBar(card.transform, "Default", GUIHelper.ColConfirm);

            // The tab's icon on the left, the keycap on the right.
            var head = KitParts.Row(card.transform, "Head");
            // TabIcon may return null, and then the head has no icon.
            var mark = o.Tab >= 0 ? KitAssets.TabIcon(o.Tab) : null;
            if (mark != null)
                KitParts.Icon(head, null, tab.ink, 26f).sprite = mark;

            KitParts.Spacer(head);
            if (index < 9)
                KitKeycap.Create(head, (index + 1).ToString(), false);

            var title = KitParts.Label(card.transform, o.Title, 17,
                o.Danger ? GUIHelper.ColDangerText : GUIHelper.ColText, true);
            title.fontStyle = FontStyle.Bold;

            var detail = KitParts.Label(card.transform, KitParts.MarkPaths(o.Detail), 13, GUIHelper.ColMuted, true);
            detail.lineSpacing = 1.1f;
            FabricUI.AddLayout(detail.gameObject, -1f, -1f, -1f, -1f, -1f, 1f, false);

            // The tab's stitch along the tile's bottom, sewn as the hold grows.
            hem = Hem(card.transform, o.Tab, tab.ink);

            return fill;
        }

        /// <summary>
        /// Without a hold a click picks at once; with one, a press starts the hold instead.
        /// </summary>
        static void Pickable(GameObject go, Option o, int index)
        {
            if (_hold > 0f)
            {
                go.AddComponent<KitDialogPress>().Index = index;
                return;
            }
            // A plain click skips the driver and picks at once.
            go.AddComponent<KitClickable>().Click = () => Choose(o);
        }

        /// <summary>
        /// The fill a hold grows across an answer from the left, hidden until one starts.
        /// </summary>
        static RectTransform HoldFill(Transform parent, Sprite sprite, Color color)
        {
            var fill = KitParts.Layer(parent, "Hold", sprite, color, false, true);
            var rt = fill.rectTransform;
            rt.anchorMin = Vector2.zero;
            // Both x anchors start at 0, so the width is zero. ShowHold moves anchorMax.x to the
            // progress, so 0.4 covers the left 40%.
            rt.anchorMax = new Vector2(0f, 1f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // Hidden until ShowHold activates it for the held answer.
            fill.gameObject.SetActive(false);
            return rt;
        }

        /// <summary>
        /// A tile's hem: the tab's stitch, a faint guide across the width and a bright copy that
        /// grows with the hold. None when the tab has no stitch.
        /// </summary>
        static KitDialogHem Hem(Transform card, int tab, Color lamp)
        {
            // edge.x is one repeat's width, used as TileW. edge.y is the hem's height.
            var stitch = EdgeTabShell.TabStitch(tab, out var edge);
            // No stitch means no hem, and ShowHold and LateUpdate skip the null.
            if (stitch == null)
                return null;

            var hem = new GameObject("Hem", typeof(RectTransform));
            hem.transform.SetParent(card, false);
            FabricUI.AddLayout(hem, -1f, edge.y, -1f, edge.y, -1f, -1f, false);
            var dialogHem = hem.AddComponent<KitDialogHem>();
            dialogHem.TileW = edge.x;
            dialogHem.Guide = KitParts.RawLayer(hem.transform, "Guide", stitch.texture,
                new Color(lamp.r, lamp.g, lamp.b, 0.25f));
            dialogHem.Sewn = KitParts.RawLayer(hem.transform, "Sewn", stitch.texture,
                new Color(lamp.r, lamp.g, lamp.b, 0.95f));

            // Pivot at the left middle, so giving it a width grows it from the left instead of
            // splitting it down the middle.
            var r = (RectTransform)dialogHem.Sewn.transform;
            r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 0.5f);
            // Zero width and full height, until LateUpdate gives it the sewn width.
            r.sizeDelta = Vector2.zero;
            return dialogHem;
        }

        static void Footer(Transform row, string enterVerb)
        {
            // Both keys shown: Enter for the first answer, right click to cancel.
            KitLegend.Inline(row, new KitHint(enterVerb, KitInput.Key(Loc.T("Enter"))),
                13, GUIHelper.ColFaint, 6f);
            // A gap of its own between the two hints.
            var gap = new GameObject("Gap", typeof(RectTransform));
            gap.transform.SetParent(row, false);
            FabricUI.AddLayout(gap, FabricUI.S(4f), -1f, FabricUI.S(4f), -1f, -1f, -1f, false);
            KitLegend.Inline(row, new KitHint(Loc.T("Cancel"), KitInput.RightClick),
                13, GUIHelper.ColFaint, 6f);
            // Pushes the Cancel button that Show adds after this to the far end.
            KitParts.Spacer(row);
        }

        static void Choose(Option o)
        {
            foreach (var f in _inputs ?? Array.Empty<TextInput>())
                f.Value = f.Field.text.Trim();
            // Closed before Run, so Run can open another dialog without it being closed straight
            // away.
            Close();
            o.Run?.Invoke();
        }

        internal static void Cancel()
        {
            // Copied first because Close nulls _cancel. It is invoked after Close for the same
            // reason as in Choose.
            var cancel = _cancel;
            Close();
            cancel?.Invoke();
        }

        /// <summary>
        /// 0 when no dialog is open.
        /// </summary>
        internal static int Count => _options?.Length ?? 0;

        /// <summary>Letters are for the field, not the answers behind it.</summary>
        internal static bool Typing
        {
            get
            {
                if (_inputs == null) { return false; }
                foreach (var f in _inputs)
                    if (f.Field.isFocused) { return true; }
                return false;
            }
        }

        internal static void ShowHold(int index, float progress)
        {
            // Nothing to do when no dialog is open.
            if (_fills == null) { return; }
            for (int i = 0; i < _fills.Length; i++)
            {
                // An index of -1 matches nothing, which clears every fill and hem.
                bool mine = i == index;
                if (_fills[i] != null)
                {
                    // SetActive is called only on a change, not every frame.
                    if (_fills[i].gameObject.activeSelf != mine) { _fills[i].gameObject.SetActive(mine); }
                    if (mine) { _fills[i].anchorMax = new Vector2(Mathf.Clamp01(progress), 1f); }
                }
                // Every tile, not only the held one: one that loses the hold has to sew itself
                // closed rather than keep the stitch it opened.
                if (_hems[i] != null) { _hems[i].Progress = mine ? progress : 0f; }
            }
        }

        internal static void Pick(int index, KeyCode key)
        {
            // Swallowed even if the index is out of range and nothing is picked.
            _swallow = key;
            if (_options != null && index >= 0 && index < _options.Length)
                Choose(_options[index]);
        }

        /// <summary>
        /// True while the key that picked is still down, so whatever the pick opens does not
        /// take that key too.
        /// </summary>
        public static bool Swallowing
        {
            get
            {
                if (_swallow == KeyCode.None) { return false; }
                if (Input.GetKey(_swallow)) { return true; }
                // The first read after release clears it, so later reads are cheap and false.
                _swallow = KeyCode.None;
                return false;
            }
        }
        static KeyCode _swallow = KeyCode.None;

        static void Close()
        {
            UiDiagnostics.Note($"dialog closed");
            // Show calls this even with nothing open. The note is logged either way.
            if (_root == null) { return; }
            UnityEngine.Object.Destroy(_root);
            // _hold goes back to 0, so HoldTime returns the default until the next Show.
            _root = null; _options = null; _inputs = null; _fills = null; _hems = null; _cancel = null; _hold = 0f;
            // Restored only when a dialog was open, so it pairs with one MakeEventSystemCurrent.
            FabricUI.RestoreEventSystem(Holder);
        }
    }

    /// <summary>
    /// Turns keys and presses into holds, and picks once a hold runs its time. Right click
    /// cancels.
    /// </summary>
    sealed class KitDialogDriver : MonoBehaviour
    {
        int _index = -1;
        KeyCode _key;
        float _since;

        void Update()
        {
            // Right click cancels, whatever is being held.
            if (Input.GetMouseButtonDown(1))
            {
                // Checked before any hold and returns at once, since Cancel tears the dialog down.
                KitRightClick.Take();
                KitDialog.Cancel();
                return;
            }

            // Keys start a hold only when none is running, so a second key during a hold is
            // ignored.
            if (_index < 0)
            {
                // Enter, main or keypad, holds the first answer.
                if (Input.GetKeyDown(KeyCode.Return))
                    Start(0, KeyCode.Return);
                else if (Input.GetKeyDown(KeyCode.KeypadEnter))
                    Start(0, KeyCode.KeypadEnter);
                // Number keys hold their answer, unless a field is being typed in, because a
                // number is a letter to one of those.
                else if (!KitDialog.Typing)
                {
                    // Capped at 9 because only digits 1 to 9 map to answers.
                    for (int i = 0; i < Mathf.Min(KitDialog.Count, 9); i++)
                    {
                        // Both: main keys number the answers, numpad counts them too.
                        if (Input.GetKeyDown(KeyCode.Alpha1 + i))
                        { Start(i, KeyCode.Alpha1 + i); break; }
                        if (Input.GetKeyDown(KeyCode.Keypad1 + i))
                        { Start(i, KeyCode.Keypad1 + i); break; }
                    }
                }
                if (_index < 0)
                    return;
            }
            // Only the key that started the hold counts; let go and it stops.
            if (!Input.GetKey(_key)) { Stop(); return; }

            // Unscaled time, so holds still run when timeScale is 0. With a 0.5 s hold, 0.2 s in
            // gives p = 0.4.
            float p = (Time.unscaledTime - _since) / KitDialog.HoldTime;
            if (p < 1f) { KitDialog.ShowHold(_index, p); return; }

            // Cleared before Pick, so the hold cannot fire twice even if this component lives into
            // the next frame.
            int picked = _index;
            _index = -1;
            // Passing the key lets Swallowing keep it from the next thing while it is still down.
            KitDialog.Pick(picked, _key);
        }

        /// <summary>
        /// A press during another hold is ignored.
        /// </summary>
        internal void Press(int index) { if (_index < 0) { Start(index, KeyCode.Mouse0); } }
        /// <summary>
        /// Only a pointer hold on this answer stops when the pointer leaves. Keyboard holds ignore
        /// the pointer.
        /// </summary>
        internal void Leave(int index) { if (_index == index && _key == KeyCode.Mouse0) { Stop(); } }

        void Start(int index, KeyCode key)
        {
            _index = index; _key = key; _since = Time.unscaledTime; KitDialog.ShowHold(index, 0f);
        }

        /// <summary>
        /// -1 clears every fill and hem.
        /// </summary>
        void Stop() { _index = -1; KitDialog.ShowHold(-1, 0f); }
    }

    /// <summary>On a held dialog, a left press starts an answer's hold and leaving it stops the hold.</summary>
    sealed class KitDialogPress : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerExitHandler
    {
        public int Index;

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e)
        {
            // Only the left button starts a hold. Right click is left to the driver's cancel.
            if (e.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left) { return; }
            var d = GetComponentInParent<KitDialogDriver>();
            if (d != null) { d.Press(Index); }
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e)
        {
            var d = GetComponentInParent<KitDialogDriver>();
            if (d != null) { d.Leave(Index); }
        }
    }

    /// <summary>
    /// A tile's stitched hem. The raw image is repeated in UV rather than scaled, so one copy
    /// runs the whole width; a second copy behind a width that grows with the hold shows what
    /// is sewn so far.
    /// </summary>
    sealed class KitDialogHem : MonoBehaviour
    {
        public RawImage Guide;
        public RawImage Sewn;
        public float TileW;
        public float Progress;

        void LateUpdate()
        {
            // Left to right, the same way the hold fill grows.
            float w = ((RectTransform)transform).rect.width;
            // The width is 0 before layout. Returning here also avoids dividing by a zero TileW.
            if (w <= 0f || TileW <= 0f)
                return;

            // The UV width sets how many repeats cover the hem. For example, w 300 and TileW 40
            // give 7.5.
            Guide.uvRect = new Rect(0f, 0f, w / TileW, 1f);
            float sewn = w * Mathf.Clamp01(Progress);
            // Off at nothing rather than a zero-width rect, so a tile that has not been held
            // shows no stitch at all.
            Sewn.enabled = sewn > 0f;
            Sewn.rectTransform.sizeDelta = new Vector2(sewn, 0f);
            // Uses the same ratio as the guide so the sewn stitches line up with it. At progress
            // 0.5 and w 300, sewn is 150 and the UV width is 3.75.
            Sewn.uvRect = new Rect(0f, 0f, sewn / TileW, 1f);
        }
    }

    /// <summary>
    /// The card's shadow. Each frame it takes the card's size plus a margin and sits a little
    /// below it, so it follows the card as it grows.
    /// </summary>
    sealed class KitDialogShadow : MonoBehaviour
    {
        public RectTransform Card;

        void LateUpdate()
        {
            if (Card == null) { return; }
            var r = (RectTransform)transform;
            float sink = FabricUI.S(48f);
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            // For example, a 580 by 300 card with S(48) = 48 gives a 676 by 396 shadow.
            r.sizeDelta = Card.rect.size + new Vector2(2f * sink, 2f * sink);
            // Centre-anchored like the card, so the two anchored positions are comparable.
            r.anchoredPosition = Card.anchoredPosition + new Vector2(0f, -FabricUI.S(18f));
        }
    }
}
