using Stitchwork.GUI.Kit;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI;

/// <summary>
/// The small standing note while the camera is held on a bench: the thing it is watching,
/// and the one obvious way back.
///
/// Without it the state shouted for itself — a bench the game faded back to the wall, so the
/// hall looks unlit, and every way out off-screen. <c>Quit More → Release</c> is not a back,
/// so the camera bought the trap it was meant to escape.
/// </summary>
internal sealed class TrackingPlate : MonoBehaviour
{
    private const string Holder = "TrackingPlate";
    private static TrackingPlate _inst;
    private RectTransform _rt;
    private Text _label;
    private string _shown;
    private bool _held;
    private float _builtScale;
    private int _builtGen;

    internal static void Ensure()
    {
        // Keeps one instance, and does nothing until the root canvas exists, so it can be called
        // repeatedly.
        if (_inst != null || FabricUI.RootCanvas == null) return;
        GameObject go = new GameObject(Holder, typeof(RectTransform));
        go.transform.SetParent(FabricUI.RootCanvas.transform, false);
        FabricUI.SetStretch((RectTransform)go.transform, 0, 0, 0, 0);
        _inst = go.AddComponent<TrackingPlate>();
        _inst.Build();
    }

    /// <summary>
    /// Is <paramref name="screenPoint"/> over the note? Same shape as `AppFrame.Covers` —
    /// the graph runs on off-screen cursors, so the game's hit test is wrong on the far
    /// monitor and a click under the note has to be checked from here.
    /// </summary>
    internal static bool Covers(Vector2 screenPoint)
        => _inst != null && _inst._rt.gameObject.activeInHierarchy
           && RectTransformUtility.RectangleContainsScreenPoint(_inst._rt, screenPoint, null);

    private void Build()
    {
        _builtScale = GUIHelper.Scale;
        _builtGen = Loc.Generation;

        GameObject bar = FabricUI.CreateHorizontalGroup(transform, "Plate", 10f, new RectOffset(FabricUI.SI(12f), FabricUI.SI(4f), 0, 0));
        _rt = (RectTransform)bar.transform;
        _rt.pivot = _rt.anchorMin = _rt.anchorMax = new Vector2(1f, 1f);
        _rt.anchoredPosition = new Vector2(-FabricUI.S(20f), -FabricUI.S(104f)); // under the bench dock
        bar.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleLeft;
        ContentSizeFitter fit = bar.AddComponent<ContentSizeFitter>();
        fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        FabricUI.AddLayout(bar, minHeight: FabricUI.S(36f), preferredHeight: FabricUI.S(36f));
        _rt.sizeDelta = new Vector2(0f, FabricUI.S(36f));

        Image plate = bar.AddComponent<Image>();
        plate.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(10f), FabricUI.SI(24f));
        plate.type = Image.Type.Sliced;
        plate.color = new Color(GUIHelper.ColSurface.r, GUIHelper.ColSurface.g, GUIHelper.ColSurface.b, 0.94f);
        // The background takes no raycasts, so only the button inside reacts to the pointer.
        plate.raycastTarget = false;
        FabricUI.AddBorder(bar, GUIHelper.ColBorderHi, 10);

        KitParts.Icon(bar.transform, "focus-centered", GUIHelper.ColConfirmText, 18f);
        KitLetterSpacing.Set(KitParts.Label(bar.transform, Loc.T("CAMERA"), 12, GUIHelper.ColFaint), 0.08f);
        _label = KitParts.Label(bar.transform, "", 15, GUIHelper.ColText);
        _label.fontStyle = FontStyle.Bold;
        // Rich text is off, so angle brackets in object names show as typed.
        _label.supportRichText = false;

        GameObject tick = new GameObject("Divider", typeof(RectTransform));
        tick.transform.SetParent(bar.transform, false);
        tick.AddComponent<Image>().color = GUIHelper.ColBorder;
        // At least one pixel wide, so the divider stays visible at small UI scales.
        FabricUI.AddLayout(tick, minWidth: Mathf.Max(1f, FabricUI.S(1f)), preferredWidth: Mathf.Max(1f, FabricUI.S(1f)),
                           minHeight: FabricUI.S(20f), preferredHeight: FabricUI.S(20f));

        KitButton.Create(bar.transform, "Release", Loc.T("Release"), CameraTracker.Release, KitVariant.Default, KitSize.Small, tooltip: Loc.T("The camera follows Hornet again"));

        // Clearing _shown makes the next LateUpdate refit the label after every rebuild.
        _shown = null;
        // Starts hidden, and LateUpdate shows it only while something is tracked.
        bar.SetActive(false);
    }

    private void LateUpdate()
    {
        // Rebuild when the UI scale or the language has changed.
        if (!Mathf.Approximately(_builtScale, GUIHelper.Scale) || _builtGen != Loc.Generation)
        {
            // Drop the hold before the old children go, so the event-system swap is undone first.
            Hold(false);                          // a stale hold must not outlive the rebuild
            // Destroy is deferred to the end of the frame, but _rt already points at the new bar.
            foreach (Transform c in transform) Destroy(c.gameObject);
            Build();
        }

        bool tracking = CameraTracker.Tracking;
        if (_rt.gameObject.activeSelf != tracking) _rt.gameObject.SetActive(tracking);
        // Whenever tracking stops, the note hides and the event system is handed back.
        if (!tracking) { Hold(false); return; }           // nothing acquired off-screen outlives the session
        KitOrder.KeepOnTop(transform);

        // The label is refitted only when it changes, not every frame.
        if (_shown != CameraTracker.Label)
        {
            _shown = CameraTracker.Label;
            KitText.Fit(_label, _shown ?? "", FabricUI.S(240f));
        }

        // The hold lasts only while the cursor is over the note.
        Hold(RectTransformUtility.RectangleContainsScreenPoint(
            _rt, Input.mousePosition, null));
    }

    private void Hold(bool on)
    {
        // Repeated calls with the same state are skipped, so each make-current has exactly one
        // restore.
        if (on == _held) return;
        _held = on;
        if (on) FabricUI.MakeEventSystemCurrent(Holder);
        else    FabricUI.RestoreEventSystem(Holder);
    }

    /// <summary>
    /// A disabled component must not keep the event system.
    /// </summary>
    private void OnDisable() => Hold(false);
}
