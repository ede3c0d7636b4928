/*
 * Keeps one queued notice in static fields and shows it as a card pinned to the bottom right of
 * the root canvas, but only while the title scene is active. Queue overwrites the content and
 * bumps a version counter. Ensure creates the single instance once a notice exists. LateUpdate
 * then shows or hides the card, rebuilds it after a scale or language change, and copies the
 * fields in whenever the version has moved.
 */
using System;
using System.Collections.Generic;
using Stitchwork.GUI.Kit;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Stitchwork.GUI {
    // The pinned notice in the bottom right corner of the main menu.
    internal sealed class MenuNotice : MonoBehaviour {
        private const string Holder = "MenuNotice";
        private const float W = 460f;
        private const float Margin = 24f;

        /// <summary>
        /// Each Queue replaces the previous notice rather than adding another; a null _title means
        /// nothing is pending.
        /// </summary>
        private static string _title, _body, _when, _opt, _chip;
        private static int _version;

        internal static void Queue(string title, string body, string when, string opt = null, string chip = null) {
            _title = title;
            _body = body;
            _when = when;
            _opt = opt;
            _chip = chip;
            // LateUpdate compares this counter against _shown, so every Queue refreshes the texts,
            // even one that repeats the same strings.
            _version++;
        }

        internal static void Ensure() {
            // Returns early while nothing is queued, while an instance exists, or before the root
            // canvas exists, so repeated calls build at most one live notice.
            if (_title == null || _inst != null || FabricUI.RootCanvas == null)
                return;
            GameObject go = new GameObject(Holder, typeof(RectTransform));
            go.transform.SetParent(FabricUI.RootCanvas.transform, false);
            // Stretched over the whole root canvas.
            FabricUI.SetStretch((RectTransform)go.transform, 0, 0, 0, 0);
            _inst = go.AddComponent<MenuNotice>();
            _inst.Build();
        }

        private static MenuNotice _inst;
        private KitPlate _plate;
        private Text _bodyText, _whenText;
        private GameObject _whenRow;
        private Text _optText;
        private bool _held;
        private float _builtScale;
        private int _builtGen;

        private void Build() {
            _builtScale = GUIHelper.Scale;
            _builtGen = Loc.Generation;

            _plate = KitPlate.Create(transform, "Plate", W,
                new RectOffset(FabricUI.SI(18), FabricUI.SI(18), FabricUI.SI(14), FabricUI.SI(14)), 10, 17, 0.96f);
            RectTransform r = _plate.Rect;
            // Pivot and anchors at (1, 0) pin the card's corner to the canvas's bottom right; the
            // offset then moves it in by the scaled margin, which is 24 units on each axis at
            // scale 1.
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(1, 0);
            r.anchoredPosition = new Vector2(-FabricUI.S(Margin), FabricUI.S(Margin));
            _plate.SetLamp(GUIHelper.TabIdentity[0].Item1, true);
            _plate.Tag.text = Loc.T("STITCHWORK");

            _bodyText = KitParts.Label(r, "", 14, GUIHelper.ColMuted);
            _bodyText.lineSpacing = 1.2f;

            // The "when" line gets a row of its own, led by an icon.
            _whenRow = KitParts.Row(r, "When", 8).gameObject;
            _whenRow.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.UpperLeft;
            KitParts.Icon(_whenRow.transform, "refresh-16", GUIHelper.TabIdentity[0].Item1, 16);
            _whenText = KitParts.Label(_whenRow.transform, "", 14, GUIHelper.ColText);
            _whenText.fontStyle = FontStyle.Bold;
            FabricUI.AddLayout(_whenText.gameObject, 0f, flexibleWidth: 1);

            _optText = KitParts.Label(r, "", 12, GUIHelper.ColFaint);

            Transform row = KitParts.Row(r, "Foot", 8);
            GameObject spacer = new GameObject("Spacer", typeof(RectTransform));
            spacer.transform.SetParent(row, false);
            FabricUI.AddLayout(spacer, flexibleWidth: 1);
            // Clearing the title makes the next LateUpdate hide the card, and the event system is
            // given back at once; a later Queue shows the card again.
            KitButton.Create(row, "GotIt", Loc.T("Got it"), () => { _title = null; Hold(false); });

            // _version is at least 1 once anything is queued, so -1 forces the first LateUpdate
            // after a build or rebuild to fill in the texts.
            _shown = -1;
            _plate.SetActive(false);
        }

        private int _shown = -1;

        private void LateUpdate() {
            // A changed UI scale or language rebuilds the notice.
            if (!Mathf.Approximately(_builtScale, GUIHelper.Scale) || _builtGen != Loc.Generation) {
                // Input is released before the children go, and Build records the new scale and
                // generation, so a rebuild runs once per change.
                Hold(false);
                foreach (Transform child in transform)
                    Destroy(child.gameObject);
                Build();
            }

            // It shows on the title screen only; elsewhere it stays hidden but still queued.
            bool show = _title != null && GameBridge.IsTitleSceneName(GUIHelper.ActiveSceneName);
            _plate.SetActive(show);
            if (!show) {
                Hold(false);
                return;
            }
            KitOrder.KeepOnTop(transform);

            if (_shown != _version) {
                _shown = _version;
                _plate.Title.text = _title;
                _bodyText.text = _body ?? "";
                bool hasWhen = !string.IsNullOrEmpty(_when);
                _whenRow.SetActive(hasWhen);
                _whenText.text = _when ?? "";
                // The optional line shows only with a chip and a slot to put it in.
                bool hasOpt = _opt != null && _chip != null && _opt.Contains("{0}");
                _optText.gameObject.SetActive(hasOpt);
                // With opt "Press {0} to open" and chip "F1", every {0} becomes F1 wrapped in a
                // rich-text color tag.
                if (hasOpt)
                    _optText.text = _opt.Replace("{0}", "<color=#F2F1EE>" + _chip + "</color>");
            }
            _plate.Follow();

            // While the pointer rests on the notice, its event system takes the input.
            Hold(RectTransformUtility.RectangleContainsScreenPoint(_plate.Rect, Input.mousePosition, null));
        }

        private void Hold(bool on) {
            // The swap runs only on a real switch, once when the pointer enters and once when it
            // leaves, not every frame.
            if (on == _held) return;
            _held = on;
            if (on) FabricUI.MakeEventSystemCurrent(Holder);
            else FabricUI.RestoreEventSystem(Holder);
        }

        /// <summary>
        /// Runs for a disabled or destroyed notice as well, so any event system it holds is given
        /// back.
        /// </summary>
        private void OnDisable() { Hold(false); }
    }
}
