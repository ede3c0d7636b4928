/*
 * Builds and runs a floating camera plate pinned to the top right of the root canvas. Ensure
 * creates it once, and LateUpdate tears it down and rebuilds it whenever the UI scale, the Loc
 * generation or any bound camera key changes. Build lays out the head row and, outside HK1, the
 * zoom row, the clear-view row and the pan-speed and depth folds, and each control calls straight
 * into CameraTracker, CameraDepth or ClearView. LateUpdate then copies those objects' state onto
 * the widgets every frame. It writes a text, icon or slider only when the rounded value differs
 * from a cached "shown" field, and those fields start at -1 or null so the first frame writes
 * everything. Update turns held zoom buttons into continuous zoom, and Hold makes the plate's
 * event system current while the pointer is on the plate or a press that began there goes on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Stitchwork.GUI.Kit;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI
{
    // The camera bar is a plate of its own, with the controls of the camera and their keys.
    internal sealed class TrackingPlate : MonoBehaviour
    {
        /// <summary>
        /// The holder object's name, and also the key given to MakeEventSystemCurrent and
        /// RestoreEventSystem, so the two calls in Hold pair up on the same name.
        /// </summary>
        private const string Holder = "TrackingPlate";

        /// <summary>
        /// The single instance: Ensure builds nothing more while it is set.
        /// </summary>
        private static TrackingPlate _inst;

        /// <summary>
        /// The rect of the child "Plate", not of this component's full-canvas holder; Covers,
        /// Update and LateUpdate test and toggle this rect.
        /// </summary>
        private RectTransform _rt;
        private Text          _label;
        private InputField    _zoomField;
        /// <summary>
        /// Under HK1 only _release is built, and outside HK1 all but _release, so the null checks
        /// on _release, _state and _zoomIn in the frame code tell the two layouts apart.
        /// </summary>
        private KitButton     _release, _reset, _state, _swap, _hide, _zoomIn, _zoomOut;
        private Slider        _slider;
        // The keycaps dim with their buttons. Null when the key is not bound.
        private CanvasGroup   _swapCap, _resetCap, _hideCap, _zoomCaps;
        /// <summary>
        /// The zoom keys the legend was last filled with; FillZoomKeys rebuilds the caps only when
        /// CameraTracker reports different ones.
        /// </summary>
        private KeyCode       _zoomInKey, _zoomOutKey;
        /// <summary>
        /// The CameraTracker.ControlStarts value seen by the last FillZoomKeys; -1 makes the next
        /// shown frame refill the legend.
        /// </summary>
        private int           _zoomKeysGen;
        // The keys the plate was built from, so a newly chosen key rebuilds it.
        private KeyChord      _capControl;
        /// <summary>
        /// Snapshots of the config keys at build time: LateUpdate compares each one with the config
        /// and rebuilds on any difference.
        /// </summary>
        private KeyCode       _capRelease, _capReset;
        private KeyChord      _capHide;

        // THE CLEAR VIEW
        private KitButton   _clear;
        /// <summary>
        /// LateUpdate casts the array index to ClearEffect, so entry i has to be the button of the
        /// effect whose value is i.
        /// </summary>
        private KitButton[] _effects;

        // THE PAN SPEED
        private KitFold   _panFold;
        private GameObject _panRows;
        private KitLever  _panLever, _fastLever;
        private KitButton  _fastOwn;
        private CanvasGroup _fastCap;    // the fast key's cap
        private KeyCode     _capFast;    // the key it was built from, so a change of key rebuilds the plate
        /// <summary>
        /// Hundredths of the two speeds last written into the folded line; -1 means nothing has
        /// been written yet.
        /// </summary>
        private int       _panShown, _fastShown;
        private bool      _panOpenShown;
        // The open state is kept for the session, not for the game.
        private static bool _panOpen;

        // THE DEPTH
        private KitFold    _depthFold;
        /// <summary>
        /// Toggled against the static _depthOpen, so the fold's click only flips the flag and
        /// ShowDepth applies it on the next frame.
        /// </summary>
        private GameObject _depthRows;
        private KitLever   _depthLever;
        private KitButton  _depthFollow;
        private CanvasGroup _depthCaps;      // the keycaps of the two depth keys
        private KeyCode    _capDepthLess, _capDepthMore;
        /// <summary>
        /// Thousandths last written into the depth line, and the three flags below are the other
        /// inputs to it; any change rewrites the line.
        /// </summary>
        private int        _depthShown;
        private bool       _depthFollowShown, _depthOpenShown, _depthUseShown;
        // The open state is kept for the session, not for the game.
        private static bool _depthOpen;

        /// <summary>
        /// The last eye state of each effect, aligned by index with _effects. It starts all true to
        /// match the "eye" icon each button is created with, so the first frame changes only the
        /// effects that are hidden.
        /// </summary>
        private bool[]  _effectShown;
        /// <summary>
        /// The last mode label written to the head; null forces the next LateUpdate to write it.
        /// </summary>
        private string  _shown;
        /// <summary>
        /// Zoom in hundredths last written into the typed field. The field's end-edit handler also
        /// compares against it and resets it to -1.
        /// </summary>
        private int     _zoomShown;
        /// <summary>
        /// True while Hold has made the plate's event system current; it keeps
        /// MakeEventSystemCurrent and RestoreEventSystem calls paired.
        /// </summary>
        private bool    _held;

        /// <summary>
        /// The GUIHelper.Scale and Loc.Generation the plate was built under; a change of either
        /// makes LateUpdate rebuild the plate.
        /// </summary>
        private float _builtScale;
        private int   _builtGen;

        #region SETUP

        // Builds the plate once, on the root canvas.
        internal static void Ensure()
        {
            // Returns at once until a root canvas exists, so an early call does nothing and a
            // later one builds. A destroyed instance compares equal to null under Unity's rules,
            // so it would be built again.
            if (_inst != null || FabricUI.RootCanvas == null) return;

            GameObject go = new GameObject(Holder, typeof(RectTransform));
            go.transform.SetParent(FabricUI.RootCanvas.transform, false);
            // The holder stretches over the whole canvas, and the plate inside it places itself
            // against the holder's top-right corner.
            FabricUI.SetStretch((RectTransform)go.transform, 0f, 0f, 0f, 0f);

            _inst = go.AddComponent<TrackingPlate>();
            _inst.Build();
        }

        // True where the screen point is on the plate.
        internal static bool Covers(Vector2 screenPoint)
        {
            // The null camera is the screen-space overlay form of the test. activeInHierarchy
            // makes a hidden plate cover nothing.
            return _inst != null && _inst._rt.gameObject.activeInHierarchy
                && RectTransformUtility.RectangleContainsScreenPoint(_inst._rt, screenPoint, null);
        }

        private void Build()
        {
            // Recorded so LateUpdate can tell when the scale or the language generation has moved
            // on since this build.
            _builtScale = GUIHelper.Scale;
            _builtGen   = Loc.Generation;
            // The fold objects belong to the plate taken down here, a rebuilt plate starts them over.
            CameraTracker.SpeedReleased();
            // Called for the same reason as SpeedReleased above: the lever that was being dragged
            // may belong to the plate just destroyed.
            CameraDepth.Released();
            // BuildDepth sets this only when CameraDepth.Available, so clearing it here makes
            // ShowDepth return early on a plate built without the depth fold.
            _depthFold = null;

            GameObject plateGO = FabricUI.CreateVerticalGroup(transform, "Plate", 4f,
                new RectOffset(FabricUI.SI(12f), FabricUI.SI(6f), FabricUI.SI(4f), FabricUI.SI(4f)));
            _rt = (RectTransform)plateGO.transform;
            // With pivot and anchors both at the top right, the anchored position of (-20, -104)
            // scaled puts the plate's corner 20 in and 104 down from the canvas corner. Growth
            // from the size fitter then extends left and down.
            _rt.pivot     = new Vector2(1f, 1f);
            _rt.anchorMin = _rt.anchorMax = new Vector2(1f, 1f);
            _rt.anchoredPosition = new Vector2(-FabricUI.S(20f), -FabricUI.S(104f));

            UnityEngine.UI.VerticalLayoutGroup vlg = plateGO.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperLeft;
            vlg.childForceExpandWidth = false;

            // Preferred-size fitting makes the plate grow and shrink with its rows, for example
            // when a fold opens or a row is hidden.
            ContentSizeFitter csf = plateGO.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            csf.verticalFit   = ContentSizeFitter.FitMode.PreferredSize;

            Image bg = plateGO.AddComponent<Image>();
            bg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(10f), FabricUI.SI(24f));
            bg.type   = Image.Type.Sliced;
            bg.color  = new Color(GUIHelper.ColSurface.r, GUIHelper.ColSurface.g, GUIHelper.ColSurface.b, 0.94f);
            // The background takes no raycasts. Hovering is found instead by the rectangle test at
            // the end of LateUpdate.
            bg.raycastTarget = false;
            FabricUI.AddBorder(plateGO, GUIHelper.ColBorderHi, 10, 1);

            // The head: the camera's own mark in its colour, the small caps word, then the mode.
            Transform head = Row(plateGO.transform, "Head", 10f);
            KitParts.Icon(head, "focus-centered", GUIHelper.ColConfirmText, 18f);
            KitLetterSpacing.Set(KitParts.Label(head, Loc.T("CAMERA"), 12, GUIHelper.ColFaint, false), 0.08f);
            _label = KitParts.Label(head, "", 15, GUIHelper.ColText, false);
            _label.fontStyle     = FontStyle.Bold;
            // Rich text is off so the label from CameraTracker shows literally.
            _label.supportRichText = false;

            // Every reference is cleared first because each layout fills only some of them; a
            // value left from an earlier build would point at a destroyed object.
            _release = _reset = _state = _swap = _hide = _zoomIn = _zoomOut = null;
            _slider    = null;
            _zoomField = null;
            _swapCap = _resetCap = _hideCap = _zoomCaps = null;
            _zoomInKey = _zoomOutKey = KeyCode.None;
            // -1 never equals a ControlStarts value read from the tracker, so FillZoomKeys runs on
            // the first shown frame.
            _zoomKeysGen = -1;

            // The keys are copied into the _cap fields here, and LateUpdate compares them with the
            // live config to decide on a rebuild.
            StitchworkConfig config = Plugin.Config;
            _capControl   = config.CameraControlKey;
            _capRelease   = config.CameraReleaseKey;
            _capReset     = config.CameraResetKey;
            _capHide      = config.CameraHideKey;
            _capFast      = config.CameraFastKey;
            _capDepthLess = config.CameraDepthLessKey;
            _capDepthMore = config.CameraDepthMoreKey;
            _depthCaps = null;

            // HK1 has Release only; HK2 has the toggle and the rest of the controls.
            if (GameBridge.IsHK1)
            {
                // HK1 head: the mode label, a divider and Release, which LateUpdate enables only
                // while a use is running.
                Divider(head);
                _release = KitButton.Create(head, "Release", Loc.T("Release"), CameraTracker.Release,
                    KitVariant.Default, KitSize.Small, null, Loc.T("The camera follows Hornet again"));
            }
            else
            {
                // Outside HK1 the mode text is shown on the _state button instead. The hidden
                // label still does the fitting, and LateUpdate copies its fitted text onto the
                // button.
                _label.gameObject.SetActive(false);

                _state = KitButton.Create(head, "State", "",
                    CameraTracker.Toggle, KitVariant.Default, KitSize.Small, null,
                    Loc.T("The camera on or off. On: your movement keys move the camera, and the keyboard does not reach the game. Off: the camera is the game's again"));
                // The return value is dropped, so the control key's cap is never dimmed.
                // KitKeys.Name turns the KeyChord into the text of the cap.
                Cap(head, _capControl.Key != KeyCode.None, KitInput.Key(KitKeys.Name(_capControl)));

                Divider(head);
                _swap = KitButton.Create(head, "Control", Loc.T("Camera control"),
                    CameraTracker.ToggleControl, KitVariant.Default, KitSize.Small, null,
                    Loc.T("On: your movement keys move the camera. Off: the keyboard is the game's again, and the camera stays where it is"));
                // The release key is the one shown beside the control swap button.
                _swapCap = Cap(head, _capRelease != KeyCode.None, KitInput.Key(_capRelease));

                Divider(head);
                _hide = KitButton.Create(head, "HideInterface", Loc.T("Hide interface"), () => CameraTracker.ToggleInterface("the switch"),
                    KitVariant.Default, KitSize.Small, null, Loc.T("Takes Stitchwork's interface out of the picture, for a clean view of the game. A right click shows it again"));
                _hideCap = Cap(head, _capHide.Key != KeyCode.None, KitInput.Key(KitKeys.Name(_capHide)));

                // The zoom: out, a slider over the range, in, the typed value, and Reset after it.
                Transform zoom = Row(plateGO.transform, "Controls", 4f);
                _zoomOut  = HoldButton(zoom, "ZoomOut", "-", Loc.T("Zoom out. Click for a small step, or hold"));
                _slider   = ZoomSlider(zoom);
                _zoomIn   = HoldButton(zoom, "ZoomIn", "+", Loc.T("Zoom in. Click for a small step, or hold"));
                _zoomField = ZoomField(zoom);
                // The legend is filled once the zoom keys are known (FillZoomKeys).
                _zoomCaps = KitLegend.Caps(zoom, null).gameObject.AddComponent<CanvasGroup>();
                _zoomCaps.gameObject.SetActive(false);
                _reset = KitButton.Create(zoom, "ResetZoom", Loc.T("Reset zoom"),
                    CameraTracker.ResetZoom, KitVariant.Default, KitSize.Small, null, Loc.T("The view goes back to its normal size. The camera stays where it is"));
                _resetCap = Cap(zoom, _capReset != KeyCode.None, KitInput.Key(_capReset));

                BuildEffects(plateGO.transform);
                BuildPan(plateGO.transform);
                // Only when depth is available, so _depthFold stays null otherwise and ShowDepth
                // does nothing.
                if (CameraDepth.Available) BuildDepth(plateGO.transform);
            }

            // Building is the first frame with none of this written yet: -1 forces the first LateUpdate to write it all.
            _shown     = null;
            // The zoom text is also forced to rewrite; the field is filled from ViewZoom on the
            // first shown frame.
            _zoomShown = -1;

            // Hidden until the first LateUpdate decides to show it.
            plateGO.SetActive(false);
        }

        // The clear view and, after the divider, the toggles for the separate effects.
        private void BuildEffects(Transform plate)
        {
            Transform clear = Row(plate, "Effects", 4f);
            _clear = KitButton.Create(clear, "ClearView", Loc.T("Clear view"),
                ClearView.Toggle, KitVariant.Default, KitSize.Small, null,
                Loc.T("Hides screen effects during a camera use. They show again when the camera goes back to the game"));

            Divider(clear);
            _effectShown = new[] { true, true, true, true, true };
            // Five buttons in ClearEffect order, each starting with the "eye" icon, matching the
            // all-true _effectShown.
            _effects = new[]
            {
                Effect(clear, ClearEffect.Hud,      Loc.T("HUD"),      Loc.T("The game's HUD. With Clear view on, a click hides it or keeps it")),
                Effect(clear, ClearEffect.Vignette, Loc.T("Vignette"), Loc.T("The dark edge of the screen. With Clear view on, a click hides it or keeps it")),
                Effect(clear, ClearEffect.Blur,     Loc.T("Blur"),     Loc.T("The blur of the far background. With Clear view on, a click turns it off or keeps it")),
                Effect(clear, ClearEffect.Masks,    Loc.T("#clearview.masks", "Masks"), Loc.T("The masking layers: the dark covers of a room and of its hidden areas. With Clear view on, a click hides them or keeps them")),
                Effect(clear, ClearEffect.Weather,  Loc.T("Weather"),  Loc.T("The fog, the wind or the storm of a room. With Clear view on, a click hides it or keeps it")),
            };
        }

        // The toggle of one effect, named for the effect.
        private static KitButton Effect(Transform row, ClearEffect effect, string label, string tooltip)
        {
            // The effect's enum name becomes the button's object name. The lambda captures its own
            // effect parameter, so each button toggles only its effect.
            return KitButton.Create(row, effect.ToString(), label,
                () => ClearView.ToggleEffect(effect),
                KitVariant.Default, KitSize.Small, "eye", tooltip);
        }

        // The lit and the unlit variants of one button.
        private static void Lit(KitButton button, bool on)
        {
            // SetVariant is called only when the lit state differs, so LateUpdate can call this
            // every frame. For example, a button already On with on true is left alone.
            if ((button.Variant == KitVariant.On) != on)
                button.SetVariant(on ? KitVariant.On : KitVariant.Default);
        }

        // A row of fixed height, its children centred vertically.
        private static Transform Row(Transform parent, string name, float spacing)
        {
            GameObject row = FabricUI.CreateHorizontalGroup(parent, name, spacing);
            row.GetComponent<UnityEngine.UI.HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
            // Preferred and minimum height are both 30 scaled, so every row has the same fixed
            // height whatever it holds.
            FabricUI.AddLayout(row, preferredHeight: FabricUI.S(30f), minHeight: FabricUI.S(30f));
            return row.transform;
        }

        // A thin line between two groups of a row.
        private static void Divider(Transform row)
        {
            GameObject part = new GameObject("Divider", typeof(RectTransform));
            part.transform.SetParent(row, false);
            Image line = part.AddComponent<Image>();
            line.color          = GUIHelper.ColBorder;
            line.raycastTarget  = false;
            // A scaled width below 1 is raised to 1, so the line never gets thinner than one unit
            // at small scales.
            float width = Mathf.Max(1f, FabricUI.S(1f));
            FabricUI.AddLayout(part, preferredWidth: width, minWidth: width,
                preferredHeight: FabricUI.S(20f), minHeight: FabricUI.S(20f));
        }

        // The pan speed, folded: open shows the two sliders, closed shows what the sliders are at.
        private void BuildPan(Transform plate)
        {
            // The click only flips the static _panOpen. LateUpdate applies it to _panRows and
            // rewrites the folded line on the next frame.
            _panFold = KitFold.Create(plate, "PanFold", () => { _panOpen = !_panOpen; })
                .QuietStyle();
            FabricUI.AddLayout(_panFold.Root, preferredHeight: FabricUI.S(22f), minHeight: FabricUI.S(22f));
            KitTip.Set(_panFold.Root, Loc.T("The speed of the camera under camera control. Click to show or hide its sliders"));

            _panRows = FabricUI.CreateVerticalGroup(plate, "PanRows", 4f);

            Transform normal = Row(_panRows.transform, "Normal", 10f);
            Text normalName = KitParts.Label(SpeedName(normal), Loc.T("Normal@camera-speed", "Normal"), 13, GUIHelper.ColMuted, false);
            // Turned on so the label receives pointer events and its tip can show.
            normalName.raycastTarget = true;
            KitTip.Set(normalName.gameObject, Loc.T("The speed of the camera. 1.00 is the standard speed"));
            // The normal speed runs from 0.05 to 2, with 1 as the mark to go back to.
            _panLever = SpeedLever(normal, 2f, 1f, CameraTracker.PanSpeedEdit);
            // The lever starts at the tracker's current value. After that, LateUpdate keeps it in
            // step.
            _panLever.Set(CameraTracker.PanFactor);

            Transform fast = Row(_panRows.transform, "Fast", 10f);
            Transform fastName = SpeedName(fast);
            _fastOwn = KitButton.Create(fastName, "FastOwn", Loc.T("Fast@camera-speed", "Fast"),
                CameraTracker.ToggleFastOwn, KitVariant.Default, KitSize.Small, null,
                string.Format(Loc.T("The speed while the fast key is held. Off: {0} times the normal speed. On: its own speed, from the slider"),
                    2f.ToString("0.##", CultureInfo.InvariantCulture)));
            // The fast key's cap sits in the name column beside the switch. LateUpdate dims it
            // outside camera control.
            _fastCap = Cap(fastName, _capFast != KeyCode.None, KitInput.Key(_capFast));
            // The fast speed runs from 0.05 to 4, with 2 as the mark to go back to.
            _fastLever = SpeedLever(fast, 4f, 2f, CameraTracker.FastSpeedEdit);
            _fastLever.Set(CameraTracker.FastSpeed);

            // Unset, so the first LateUpdate writes the head: the folded line has to say the speeds as they are now.
            _panShown = _fastShown = -1;
            // _panOpen is static, so a rebuilt plate opens or closes as the last one was.
            _panRows.SetActive(_panOpen);
        }

        // The depth, folded like the pan speed: open shows the follow switch and the slider, closed shows the value.
        private void BuildDepth(Transform plate)
        {
            _depthFold = KitFold.Create(plate, "DepthFold", () => { _depthOpen = !_depthOpen; })
                .QuietStyle();
            FabricUI.AddLayout(_depthFold.Root, preferredHeight: FabricUI.S(22f), minHeight: FabricUI.S(22f));
            KitTip.Set(_depthFold.Root, Loc.T("The depth of the picture during a camera use: how far apart the layers of the room look. Click to show or hide its slider. The depth is for this session: a restart of the game gives the game's picture again"));

            _depthRows = FabricUI.CreateVerticalGroup(plate, "DepthRows", 4f);

            Transform row = Row(_depthRows.transform, "Depth", 10f);
            // The follow switch takes the place of the lever's own name.
            _depthFollow = KitButton.Create(SpeedName(row), "FollowZoom", Loc.T("Follow zoom"),
                CameraDepth.ToggleFollow, KitVariant.Default, KitSize.Small, null,
                Loc.T("On: the depth follows the zoom. A zoom out then keeps the far layers together, and the slider is a factor on that value. Off: the slider is the depth"));
            // The same inline lever as SpeedLever, with its own name hidden so the follow switch
            // stands in for it.
            _depthLever = KitLever.Create(row).Inline("", 0f);
            _depthLever.Name.gameObject.SetActive(false);
            FabricUI.AddLayout(_depthLever.Root, minWidth: FabricUI.S(192f), preferredWidth: FabricUI.S(192f), flexibleWidth: 1f);
            string back = Loc.T("Back to 1.00, the game's picture");
            // The range is 0 to 1, and 1, the game's picture, is the value to go back to.
            _depthLever.Configure(0f, 1f, 1f, back, back, zeroNotch: false);
            _depthLever.Changed  = CameraDepth.Edit;
            _depthLever.Released = CameraDepth.Released;
            _depthLever.Set(CameraDepth.Value);

            // A key that is not bound earns no cap.
            List<KitInput> depthKeys = new List<KitInput>(2);
            if (_capDepthLess != KeyCode.None) depthKeys.Add(KitInput.Key(_capDepthLess));
            if (_capDepthMore != KeyCode.None) depthKeys.Add(KitInput.Key(_capDepthMore));
            // When neither depth key is bound, _depthCaps stays null and Live skips it.
            if (depthKeys.Count > 0) _depthCaps = KitLegend.Caps(row, depthKeys.ToArray()).gameObject.AddComponent<CanvasGroup>();

            _depthShown = -1;
            _depthRows.SetActive(_depthOpen);
        }

        // One frame of the depth fold, given whether a use is running: the lever live and its keycaps bright only then.
        private void ShowDepth(bool use)
        {
            if (_depthFold == null) return;
            // The open state comes from the static flag the fold's click flips.
            if (_depthRows.activeSelf != _depthOpen) _depthRows.SetActive(_depthOpen);

            bool following = CameraDepth.FollowsZoom;
            Lit(_depthFollow, following);
            // The follow switch and the lever take input only during a use, and the depth keys'
            // caps dim outside one.
            if (_depthFollow.Interactable != use) _depthFollow.Interactable = use;
            if (_depthLever.Interactable != use) _depthLever.Interactable = use;
            Live(_depthCaps, use);

            // The slider moves without the player's hand too; comparing against what the slider is at keeps the frame out of the value.
            float value = CameraDepth.Value;
            // The lever is moved only when it is more than kSlider away, so a value the player is
            // dragging is not fought by this frame.
            if (Mathf.Abs(_depthLever.Value - value) > kSlider) _depthLever.Set(value);

            // Thousandths of the depth, read as 1 outside a use. For example, Shown 0.4567 gives
            // 457, and no use gives 1000.
            int shown = Mathf.RoundToInt((use ? CameraDepth.Shown : 1f) * 1000f);
            // All four inputs of the folded line are compared, so the text is built only on a
            // frame where one of them changed.
            if (shown == _depthShown && following == _depthFollowShown && _depthOpen == _depthOpenShown && use == _depthUseShown) return;
            _depthShown       = shown;
            _depthFollowShown = following;
            _depthOpenShown   = _depthOpen;
            _depthUseShown    = use;

            // The line says what the depth is: the game's picture when the use is down or the depth is full, whether it follows the
            // zoom, and no parallax at zero.
            string tail = !use || (shown >= 1000 && !following) ? Loc.T("the game's picture")
                        : following                             ? Loc.T("follows the zoom")
                        : shown == 0                            ? Loc.T("no parallax")
                        :                                         null;
            // Thousandths shown as a percent with at most one decimal: 457 gives "45.7%" and 1000
            // gives "100%".
            string depthText = (shown / 10f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
            _depthFold.Set(Loc.T("Depth"), tail != null ? depthText + "  ·  " + tail : depthText, GUIHelper.ColMuted, null, _depthOpen, true);
        }

        /// <summary>
        /// The gap, in the slider's own units, below which a lever or slider is left where it is
        /// rather than written back.
        /// </summary>
        private const float kSlider = 0.0005f;

        private static Transform SpeedName(Transform row)
        {
            GameObject name = FabricUI.CreateHorizontalGroup(row, "Name", 4f);
            // A fixed 130-wide name column, so the levers of the different rows line up.
            FabricUI.AddLayout(name, preferredWidth: FabricUI.S(130f));
            return name.transform;
        }

        // One pan speed as the kit's lever, with its neutral value as the mark to go back to.
        private static KitLever SpeedLever(Transform row, float max, float neutral, Action<float> changed)
        {
            KitLever lever = KitLever.Create(row).Inline("", 0f);
            lever.Name.gameObject.SetActive(false);
            FabricUI.AddLayout(lever.Root, minWidth: FabricUI.S(192f), preferredWidth: FabricUI.S(192f), flexibleWidth: 1f);
            // The neutral value is shown in SpeedText form, e.g. 1 gives "Back to 1.00x".
            string back = string.Format(Loc.T("Back to {0}"), SpeedText(Mathf.RoundToInt(neutral * 100f)));
            // Every speed lever bottoms out at 0.05.
            lever.Configure(0.05f, max, neutral, back, back, zeroNotch: false);
            lever.Changed  = changed;
            // Releasing any speed lever calls CameraTracker.SpeedReleased, the same call Build
            // makes before a rebuild.
            lever.Released = CameraTracker.SpeedReleased;
            return lever;
        }

        // Hundredths of a multiple, with its two decimals.
        private static string SpeedText(int hundredths)
        {
            // Hundredths shown as a multiple with two decimals and a dot in any culture: 125 gives
            // "1.25x".
            return (hundredths / 100f).ToString("0.00", CultureInfo.InvariantCulture) + "x";
        }

        // The legend of one control: its keycap when the key is bound, nothing otherwise. A CanvasGroup on the legend, so the caps
        // can be dimmed together.
        private static CanvasGroup Cap(Transform row, bool bound, KitInput key)
        {
            // An unbound key yields null. Callers store the null, and Live skips it.
            if (!bound) return null;

            return KitLegend.Caps(row, new[] { key }).gameObject.AddComponent<CanvasGroup>();
        }

        // The whole legend, dim when its control is not live.
        private static void Live(CanvasGroup cap, bool live)
        {
            if (cap == null) return;
            // A dim legend is drawn at 0.4 alpha, a live one at full alpha.
            float alpha = live ? 1f : 0.4f;
            // Alpha is written only when it differs, so LateUpdate can call this every frame.
            if (!Mathf.Approximately(cap.alpha, alpha)) cap.alpha = alpha;
        }

        // The zoom as a number in a box, after the buttons and before Reset.
        private InputField ZoomField(Transform row)
        {
            GameObject go = FabricUI.CreateInputField(row, "ZoomValue", "");
            FabricUI.AddLayout(go, preferredWidth: FabricUI.S(48f), minWidth: FabricUI.S(48f),
                preferredHeight: FabricUI.S(26f), minHeight: FabricUI.S(26f));

            InputField input = go.GetComponent<InputField>();
            input.textComponent.alignment = TextAnchor.MiddleRight;
            input.textComponent.fontSize = FabricUI.FontSize(13);
            input.onEndEdit.AddListener(text =>
            {
                // A comma is read as the decimal point, so "1,5" gives 1.5. The call is skipped
                // when the typed value rounds to the hundredths already shown, e.g. typing 1.001
                // while 1.00 is shown.
                if (float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                    && !float.IsNaN(value)
                    && Mathf.RoundToInt(value * 100f) != _zoomShown) CameraTracker.ZoomFromField(value);
                // Resetting makes LateUpdate rewrite the field from ViewZoom once it loses focus,
                // so text that did not parse is replaced by the current zoom.
                _zoomShown = -1;    // written back from the tracker on the next frame
            });
            KitTip.Set(go, string.Format(Loc.T("Type a zoom from {0} to {1}, then press Enter"),
                ZoomText(20), ZoomText(600)));
            return input;
        }

        private static string ZoomText(int hundredths)
        {
            // The same two-decimal form as SpeedText, without the "x": 150 gives "1.50".
            return (hundredths / 100f).ToString("0.00", CultureInfo.InvariantCulture);
        }

        // The zoom as a slider between its ends, with a mark at 1.00x.
        private static Slider ZoomSlider(Transform row)
        {
            // The mark sits at the slider place of zoom 1, and the handle starts at the place of
            // the current zoom. ZoomFromSlider returns the place the handle should show.
            return MarkedSlider(row, "ZoomSlot", CameraTracker.ZoomToSlider(1f), CameraTracker.ZoomToSlider(CameraTracker.ViewZoom),
                CameraTracker.ZoomFromSlider, CameraTracker.SliderReleased,
                Loc.T("Drag to zoom. The mark is 1.00x"));
        }

        // A slider with a fixed mark under its track. changed returns the value to show on the slider; markAt is the 0-1 place of
        // the mark, place that of the start.
        private static Slider MarkedSlider(Transform row, string name, float markAt, float place, Func<float, float> changed, System.Action released, string tip)
        {
            GameObject slot = new GameObject(name, typeof(RectTransform));
            slot.transform.SetParent(row, false);
            FabricUI.AddLayout(slot, preferredWidth: FabricUI.S(150f), minWidth: FabricUI.S(150f),
                preferredHeight: FabricUI.S(24f), minHeight: FabricUI.S(24f), flexibleWidth: 1f);

            RectTransform mark = KitParts.Layer(slot.transform, "Mark", null, GUIHelper.ColFaint).rectTransform;
            mark.anchorMin = new Vector2(0f, 0.15f);
            mark.anchorMax = new Vector2(0f, 0.85f);
            mark.pivot     = new Vector2(0.5f, 0.5f);
            mark.sizeDelta = new Vector2(FabricUI.S(2f), 0f);
            KitSlider.PlaceAt(mark, markAt);

            GameObject fill = FabricUI.CreateHorizontalGroup(slot.transform, "Fill", 0f);
            // The fill stretches over the whole slot, so the slider lies on top of the mark.
            FabricUI.SetStretch((RectTransform)fill.transform, 0f, 0f, 0f, 0f);

            Slider created = null;
            // The variable is declared before Create so the callback can reach the slider it
            // belongs to. The callback sets the value that changed returns without notifying, so
            // the correction does not fire the callback again.
            created = KitSlider.Create(fill.transform, 0f, 1f, place, t => created.SetValueWithoutNotify(changed(t)), released);
            KitTip.Set(created.gameObject, tip);
            return created;
        }

        // Reads the zoom keys of the running use into the keycaps, rebuilding only when the keys have changed.
        private void FillZoomKeys()
        {
            // Recorded before the comparison, so an unchanged set of keys also counts as read for
            // this control start and is not read again each frame.
            _zoomKeysGen = CameraTracker.ControlStarts;

            KeyCode zoomIn, zoomOut;
            CameraTracker.ZoomKeys(out zoomIn, out zoomOut);
            // Same keys as last time: the caps already on the legend are kept.
            if (zoomIn == _zoomInKey && zoomOut == _zoomOutKey) return;
            _zoomInKey = zoomIn;
            _zoomOutKey = zoomOut;

            Transform holder = _zoomCaps.transform;
            // Destroy takes effect only after the frame, so each old cap is also deactivated to
            // take it out of view at once.
            foreach (Transform spare in holder)
            {
                spare.gameObject.SetActive(false);
                Destroy(spare.gameObject);
            }

            // Only the zoom-in key decides whether the legend shows. When it does, the legend
            // reads LeftControl, plus, the in key, then the out key.
            bool any = zoomIn != KeyCode.None;
            _zoomCaps.gameObject.SetActive(any);
            if (!any) return;

            KitKeycap.CreateInput(holder, KitInput.Key(KeyCode.LeftControl));
            KitKeycap.CreateInput(holder, KitInput.Plus);
            KitKeycap.CreateInput(holder, KitInput.Key(zoomIn));
            KitKeycap.CreateInput(holder, KitInput.Key(zoomOut));
        }

        // A button with no click action: Update zooms while it is held.
        private static KitButton HoldButton(Transform row, string name, string label, string tooltip)
        {
            // No click action: a click does nothing by itself, and Update zooms on every frame the
            // button is held.
            return KitButton.Create(row, name, label, null, KitVariant.Default, KitSize.Small, null, tooltip);
        }

        private void Update()
        {
            // Returns under HK1, where no zoom buttons exist, and while the plate is hidden.
            if (_zoomIn == null || !_rt.gameObject.activeSelf) return;
            // +1 for in, -1 for out: holding both gives 0, and no zoom happens.
            int dir = (_zoomIn.Held ? 1 : 0) - (_zoomOut.Held ? 1 : 0);
            if (dir != 0) CameraTracker.VirtualZoom(dir);
        }

        #endregion

        #region FRAME

        private void LateUpdate()
        {
            StitchworkConfig config = Plugin.Config;
            // Any change of scale, language generation or bound camera key rebuilds the whole
            // plate from the new values.
            if (!Mathf.Approximately(_builtScale, GUIHelper.Scale) || _builtGen != Loc.Generation
                || !_capControl.Equals(config.CameraControlKey) || _capRelease != config.CameraReleaseKey
                || _capReset != config.CameraResetKey || !_capHide.Equals(config.CameraHideKey)
                || _capFast != config.CameraFastKey || _capDepthLess != config.CameraDepthLessKey || _capDepthMore != config.CameraDepthMoreKey)
            {
                // The event system is given back first, while the old plate still exists.
                Hold(false);
                // The old plate and all it holds go, and Build adds a new "Plate" beside it while
                // the destroy is still pending.
                foreach (Transform child in transform) Destroy(child.gameObject);
                Build();
            }

            bool inUse = CameraTracker.InUse;
            // The plate shows during a use, and in HK2 while the pick mode's overlay is up, unless the interface is hidden.
            bool show = (inUse || (!GameBridge.IsHK1 && WorldPickMode.OverlayShown)) && !CameraTracker.InterfaceHidden;
            if (_rt.gameObject.activeSelf != show)
            {
                _rt.gameObject.SetActive(show);
                _zoomKeysGen = -1;    // its zoom keys rebuild on the show it comes back from
            }
            if (!show)
            {
                // A hidden plate gives the event system back at once.
                Hold(false);
                return;
            }

            // Keeps the holder above any sibling that the root canvas gained since the last frame.
            KitOrder.KeepOnTop(transform);

            // Release is live only during a use.
            if (_release != null && _release.Interactable != inUse) _release.Interactable = inUse;
            if (_state != null)
            {
                bool zoomed = CameraTracker.Zoomed;
                // Reset zoom is live only while CameraTracker reports a zoom.
                if (_reset.Interactable != zoomed) _reset.Interactable = zoomed;

                bool control = CameraTracker.Control;
                // The state toggle is lit while a use runs, and the swap button is lit while the
                // keyboard drives the camera.
                Lit(_state, inUse);
                Lit(_swap, control);
                if (_swap.Interactable != inUse) _swap.Interactable = inUse;
                if (_hide.Interactable != inUse) _hide.Interactable = inUse;

                Live(_swapCap, inUse);
                Live(_hideCap, inUse);
                // The reset, zoom and fast caps are bright only while CameraTracker.Control is on.
                Live(_resetCap, control);
                // A new control start can bring new zoom keys, so the legend is read again.
                if (_zoomKeysGen != CameraTracker.ControlStarts) FillZoomKeys();
                Live(_zoomCaps, control);
                // The zoom as the slider and the typed number read it, on every frame where it moves.
                float sliderZoom = CameraTracker.ZoomToSlider(CameraTracker.ViewZoom);
                // The slider is moved only when it is more than kSlider from the zoom's place.
                if (Mathf.Abs(_slider.value - sliderZoom) > kSlider) _slider.SetValueWithoutNotify(sliderZoom);

                int zoomHundredths = Mathf.RoundToInt(CameraTracker.ViewZoom * 100f);
                // A focused field is not overwritten, so typing is left intact. For example, zoom
                // 1.234 gives 123 and the text "1.23".
                if (zoomHundredths != _zoomShown && !_zoomField.isFocused)
                {
                    _zoomShown = zoomHundredths;
                    _zoomField.SetTextWithoutNotify(ZoomText(zoomHundredths));
                }

                // The pan speeds and their folded line. The line tracks the sliders whatever the fold shows.
                if (_panRows.activeSelf != _panOpen) _panRows.SetActive(_panOpen);

                bool own = CameraTracker.FastOwn;
                Lit(_fastOwn, own);
                // The fast lever takes input only when the fast speed is its own. Otherwise the
                // speed is the fixed multiple named in the tip.
                if (_fastLever.Interactable != own) _fastLever.Interactable = own;
                Live(_fastCap, control);

                float panFactor = CameraTracker.PanFactor;
                float fastSpeed = CameraTracker.FastSpeed;
                if (Mathf.Abs(_panLever.Value - panFactor) > kSlider) _panLever.Set(panFactor);
                if (Mathf.Abs(_fastLever.Value - fastSpeed) > kSlider) _fastLever.Set(fastSpeed);

                int pan  = Mathf.RoundToInt(panFactor * 100f);
                int fast = Mathf.RoundToInt(fastSpeed * 100f);
                // The line is rewritten only when a rounded speed or the open state moved.
                if (pan != _panShown || fast != _fastShown || _panOpen != _panOpenShown)
                {
                    _panShown = pan;
                    _fastShown = fast;
                    _panOpenShown = _panOpen;
                    // For example, speeds 1 and 2 give "1.00x  ·  2.00x".
                    _panFold.Set(Loc.T("Pan speed"), SpeedText(pan) + "  ·  " + SpeedText(fast), GUIHelper.ColMuted, null, _panOpen, true);
                }

                // The depth fold takes the same in-use state as the rest of the plate.
                ShowDepth(inUse);

                // The clear view button and every effect's own button.
                if (_clear.Interactable != inUse) _clear.Interactable = inUse;
                Lit(_clear, ClearView.On);
                // The effect buttons follow ClearView.Live, while the Clear view button follows
                // the use.
                bool live = ClearView.Live;
                for (int i = 0; i < _effects.Length; i++)
                {
                    KitButton effect = _effects[i];
                    if (effect.Interactable != live) effect.Interactable = live;
                    bool shown = ClearView.Shown((ClearEffect)i);
                    // Icon and variant change only on a frame where the effect's shown state
                    // flipped.
                    if (shown != _effectShown[i])
                    {
                        _effectShown[i] = shown;
                        // The eye open where the effect shows, crossed out where it is hidden.
                        effect.SetIcon(shown ? "eye" : "eye-off");
                        // A hidden effect also switches its button to the Undo variant.
                        effect.SetVariant(shown ? KitVariant.Default : KitVariant.Undo);
                    }
                }
            }

            // The mode is read every frame; the toggle carries it as its label.
            string label = CameraTracker.PlateLabel;
            if (_shown != label)
            {
                _shown = label;
                // Fitted into a width of 240. The state button copies the fitted text, not the raw
                // label.
                KitText.Fit(_label, _shown ?? "", FabricUI.S(240f));
                if (_state != null) _state.SetLabel(_label.text);
            }

            // Hovering holds the event system, and so does a left button kept down after a hold
            // began. A press that starts off the plate does not hold it, because _held is false
            // then.
            Hold(RectTransformUtility.RectangleContainsScreenPoint(_rt, Input.mousePosition, null)
                || (_held && Input.GetMouseButton(0)));
        }

        #endregion

        #region CLICKS

        // While the cursor is on the plate, or a click on it goes on, the plate's event system is the current one.
        private void Hold(bool on)
        {
            // Only a change of state calls through, so each MakeEventSystemCurrent is matched by
            // one RestoreEventSystem.
            if (on == _held) return;
            _held = on;
            if (on) FabricUI.MakeEventSystemCurrent(Holder);
            else    FabricUI.RestoreEventSystem(Holder);
        }

        /// <summary>
        /// Deactivating or destroying the holder gives the event system back, as the rebuild in
        /// LateUpdate does.
        /// </summary>
        private void OnDisable() { Hold(false); }

        #endregion
    }
}
