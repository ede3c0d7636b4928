namespace Stitchwork.GUI.Kit;

using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The rail with its thumb.
/// </summary>
public static class KitSlider
{
    /// <summary>Left edge of the rail, from the slider's own left edge.</summary>
    public const float Inset = 10f;
    /// <summary>Thumb width.</summary>
    public const float Thumb = 18f;

    /// <summary>
    /// <paramref name="released"/> fires once the thumb is let go rather than
    /// moved - for work that should not run on every step of a drag.
    /// </summary>
    public static Slider Create(Transform parent, float min, float max, float value,
                                Action<float> changed, Action released = null)
    {
        var go = new GameObject("Slider", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        FabricUI.AddLayout(go, 0f, FabricUI.S(24), -1, FabricUI.S(24), 1f);
        // A clear image makes the whole slider area take the pointer while drawing nothing.
        go.AddComponent<Image>().color = Color.clear;

        var track = new GameObject("Track", typeof(RectTransform));
        track.transform.SetParent(go.transform, false);
        var trackImg = track.AddComponent<Image>();
        trackImg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(2), FabricUI.SI(6));
        trackImg.type = Image.Type.Sliced;
        trackImg.color = GUIHelper.ColBorderHi;
        // The rail only draws; the slider's own image takes the clicks.
        trackImg.raycastTarget = false;
        var tr = (RectTransform)track.transform;
        tr.anchorMin = new Vector2(0, 0.5f); tr.anchorMax = new Vector2(1, 0.5f);
        // The rail is 4 high and pulled in by Inset at both ends.
        tr.offsetMin = new Vector2(FabricUI.S(Inset), -FabricUI.S(2));
        tr.offsetMax = new Vector2(-FabricUI.S(Inset), FabricUI.S(2));

        var area = new GameObject("Handles", typeof(RectTransform));
        area.transform.SetParent(go.transform, false);
        var ar = (RectTransform)area.transform;
        ar.anchorMin = new Vector2(0, 0.5f); ar.anchorMax = new Vector2(1, 0.5f);
        // The handle area has the rail's inset, so the thumb's centre travels exactly the rail's
        // length. It is 18 high, the thumb's height.
        ar.offsetMin = new Vector2(FabricUI.S(Inset), -FabricUI.S(9));
        ar.offsetMax = new Vector2(-FabricUI.S(Inset), FabricUI.S(9));

        var handle = new GameObject("Handle", typeof(RectTransform));
        handle.transform.SetParent(area.transform, false);
        var handleImg = handle.AddComponent<Image>();
        handleImg.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(HalfThumb), FabricUI.SI(Thumb));
        handleImg.type = Image.Type.Sliced;
        handleImg.color = GUIHelper.ColText;
        var handleRt = (RectTransform)handle.transform;
        // Zero height lets the thumb take the area's full height, since the Slider stretches the
        // handle across that axis.
        handleRt.sizeDelta = new Vector2(FabricUI.S(Thumb), 0);

        var slider = go.AddComponent<Slider>();
        slider.handleRect = handleRt;
        slider.targetGraphic = handleImg;
        slider.direction = Slider.Direction.LeftToRight;
        slider.minValue = min;
        slider.maxValue = max;
        slider.transition = Selectable.Transition.None;
        // Setting the starting value does not fire changed.
        slider.SetValueWithoutNotify(value);
        if (changed != null)
            slider.onValueChanged.AddListener(v => changed(v));

        if (released != null)
            go.AddComponent<KitSliderRelease>().Released = released;

        go.AddComponent<KitSliderWatch>().Watch(slider);
        return slider;
    }

    /// <summary>
    /// Put a mark at a position of the slider's rail, <paramref name="f"/>
    /// from 0 to 1, whatever the slider's own size now is.
    /// </summary>
    public static void PlaceAt(RectTransform mark, float f)
    {
        // Values outside 0 to 1 are pinned to the rail's ends.
        f = Mathf.Clamp01(f);
        // Anchored across the whole slider, pulled in by the rail's inset at either end.
        mark.anchorMin = new Vector2(f, mark.anchorMin.y);
        mark.anchorMax = new Vector2(f, mark.anchorMax.y);
        // For a slider W wide, the mark lands at f·W + Inset − 2·Inset·f = Inset + f·(W −
        // 2·Inset). For W = 200 and f = 0.25 that gives 55, a quarter of the way along the
        // 180-long rail that starts at 10.
        mark.anchoredPosition = new Vector2(FabricUI.S(Inset - Inset * 2 * f),
                                            mark.anchoredPosition.y);
    }

    private const float HalfThumb = Thumb / 2f;
}

/// <summary>Reports the pointer's release on the slider.</summary>
internal sealed class KitSliderRelease : MonoBehaviour, IPointerUpHandler
{
    public System.Action Released;

    /// <summary>
    /// Unity sends the release to the object that took the press, here the Slider on this same
    /// object. So this fires even when the pointer leaves the slider before letting go.
    /// </summary>
    public void OnPointerUp(PointerEventData e) { Released?.Invoke(); }
}
