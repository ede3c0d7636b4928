/*
 * Draws a thin progress line along the bottom edge of the root canvas while packs are applied,
 * then a short flash with a completion label, and fades it out when applying stops. Ensure creates
 * one non-interactive host under the root canvas, and Build fills it with a stretched Body holding
 * four CanvasGroups: line, flash, label and done. Each LateUpdate picks Run, Finish, FadeOut or
 * Hide from the configured progress style, JobProgress and ReloadCoordinator timing, then sets
 * those group alphas. _mode records the previous frame's state, so each state resets its own
 * fields only on entry. When GUIHelper.Scale changes, the children are destroyed and built again
 * at the new scale.
 */
using Stitchwork.GUI.Kit;
using Stitchwork.Handlers;
using Stitchwork.Util;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI;

internal sealed class ApplyLine : MonoBehaviour
{
	/// <summary>
	/// Off keeps Body inactive, Run follows the apply fraction, Finish plays the completion flash,
	/// and Fade fades the line after Run or Fade once the other cases no longer hold.
	/// </summary>
	private enum Mode
	{
		Off,
		Run,
		Finish,
		Fade
	}

	/// <summary>
	/// Unscaled height of the line; Edge sizes the track, fill and blade to S(4).
	/// </summary>
	private const float CoreH = 4f;

	private const float TextBottom = 18f;

	private const float TextW = 1200f;

	private const float TextH = 24f;

	private const float FillNear = 6f;

	private const float FillFar = 24f;

	private const float FillNearA = 0.41f;

	private const float FillFarA = 0.1f;

	private const float TrackA = 0.1f;

	private const float FlashNear = 12f;

	private const float FlashFar = 84f;

	private const float FlashNearA = 0.82f;

	private const float FlashFarA = 0.35f;

	/// <summary>
	/// Length in seconds of the finish window; LateUpdate and Finish use the same 0.6, which is the
	/// 0.08 rise plus the 0.52 fall.
	/// </summary>
	private const float Done = 0.6f;

	private const float Rise = 0.08f;

	private const float EndFade = 0.2f;

	private const float CalmFade = 0.15f;

	private const int TabGraphics = 2;

	/// <summary>
	/// Once set, Ensure returns early, so there is a single overlay.
	/// </summary>
	private static ApplyLine _inst;

	private GameObject _body;

	private RectTransform _fill;

	private CanvasGroup _line;

	private CanvasGroup _flash;

	private CanvasGroup _labelGroup;

	private CanvasGroup _doneGroup;

	private Text _label;

	/// <summary>
	/// Displayed fill share, eased toward the target in Run and reset to 0 each time Run is
	/// entered.
	/// </summary>
	private float _frac;

	/// <summary>
	/// Scale at the last Build, compared every LateUpdate to detect a change.
	/// </summary>
	private float _builtScale;

	/// <summary>
	/// Realtime at which the current fade began.
	/// </summary>
	private float _fadeFrom;

	private Mode _mode;

	internal static void Ensure()
	{
		// Returns until the root canvas exists, so callers can call this repeatedly.
		if (_inst != null || FabricUI.RootCanvas == null)
		{
			return;
		}
		GameObject host = new GameObject("ApplyLine", typeof(RectTransform));
		host.transform.SetParent(FabricUI.RootCanvas.transform, false);
		FabricUI.SetStretch((RectTransform)host.transform);
		CanvasGroup group = host.AddComponent<CanvasGroup>();
		// The overlay covers the whole canvas, so it must not take clicks.
		group.blocksRaycasts = false;
		group.interactable = false;
		_inst = host.AddComponent<ApplyLine>();
		_inst.Build();
	}

	private void Build()
	{
		_builtScale = GUIHelper.Scale;
		_mode = Mode.Off;
		_body = new GameObject("Body", typeof(RectTransform));
		_body.transform.SetParent(transform, false);
		FabricUI.SetStretch((RectTransform)_body.transform);
		// Tint is the first item of tab identity entry 2; fill, flash and outline colours all take
		// their RGB from it.
		Color tint = GUIHelper.TabIdentity[2].Item1;
		_line = Group("Line");
		RectTransform rt = KitParts.Layer(_line.transform, "Track", null, new Color(GUIHelper.ColLampCore.r, GUIHelper.ColLampCore.g, GUIHelper.ColLampCore.b, 0.1f), false, false).rectTransform;
		// The track spans the full width at 0.1 alpha, while the fill starts at share 0 and is
		// widened by SetFill.
		Edge(rt, 1f);
		GameObject fillObject = new GameObject("Fill", typeof(RectTransform));
		fillObject.transform.SetParent(_line.transform, false);
		_fill = (RectTransform)fillObject.transform;
		Edge(_fill, 0f);
		Blade(_fill, 6f, 24f, new Color(tint.r, tint.g, tint.b, 0.41f), new Color(tint.r, tint.g, tint.b, 0.1f));
		_flash = Group("Flash");
		GameObject bladeObject = new GameObject("Blade", typeof(RectTransform));
		bladeObject.transform.SetParent(_flash.transform, false);
		Edge((RectTransform)bladeObject.transform, 1f);
		Blade(bladeObject.transform, 12f, 84f, new Color(tint.r, tint.g, tint.b, 0.82f), new Color(tint.r, tint.g, tint.b, 0.35f));
		_labelGroup = Group("Label");
		_label = Words(_labelGroup.transform, "", 14, new Color(GUIHelper.ColLampCore.r, GUIHelper.ColLampCore.g, GUIHelper.ColLampCore.b, 0.9f));
		AddOutline(_label, Color.black, 0.45f, 1f);
		AddShadow(_label);
		_doneGroup = Group("Done");
		Text done = Words(_doneGroup.transform, Loc.T("APPLY COMPLETE"), 15, GUIHelper.ColLampCore);
		done.fontStyle = FontStyle.Bold;
		KitLetterSpacing.Set(done, 0.18f);
		AddOutline(done, tint, 0.25f, 2f);
		AddOutline(done, tint, 0.52f, 1f);
		AddShadow(done);
		// Body stays hidden until Run or Finish activates it.
		_body.SetActive(false);
	}

	private CanvasGroup Group(string name)
	{
		GameObject groupObject = new GameObject(name, typeof(RectTransform));
		groupObject.transform.SetParent(_body.transform, false);
		FabricUI.SetStretch((RectTransform)groupObject.transform);
		return groupObject.AddComponent<CanvasGroup>();
	}

	/// <summary>
	/// Anchors both have y 0, so the height comes only from offsetMax: S(4) above the bottom edge.
	/// The width is the share of the parent, so a share of 0.5 covers the left half.
	/// </summary>
	private static void Edge(RectTransform rt, float share)
	{
		rt.anchorMin = Vector2.zero;
		rt.anchorMax = new Vector2(share, 0f);
		rt.pivot = Vector2.zero;
		rt.offsetMin = Vector2.zero;
		rt.offsetMax = new Vector2(0f, FabricUI.S(4f));
	}

	/// <summary>
	/// Far and Near glows extend past the rect by their padding on every side, and Core fills the
	/// rect. Glow sprites are padding*2+1 before scaling, so a far padding of 24 gives 49.
	/// </summary>
	private static void Blade(Transform parent, float nearPad, float farPad, Color near, Color far)
	{
		float nearSize = FabricUI.S(nearPad);
		float farSize = FabricUI.S(farPad);
		FabricUI.SetStretch(KitParts.Layer(parent, "Far", KitSprites.Glow(FabricUI.SI(farPad * 2f + 1f)), far).rectTransform, -farSize, -farSize, -farSize, -farSize);
		FabricUI.SetStretch(KitParts.Layer(parent, "Near", KitSprites.Glow(FabricUI.SI(nearPad * 2f + 1f)), near).rectTransform, -nearSize, -nearSize, -nearSize, -nearSize);
		KitParts.Layer(parent, "Core", FabricUI.CreateRoundedSprite(FabricUI.SI(2f), FabricUI.SI(8f)), GUIHelper.ColLampCore);
	}

	private static Text Words(Transform parent, string text, int size, Color color)
	{
		Text label = KitParts.Label(parent, text, size, color);
		label.alignment = TextAnchor.LowerCenter;
		label.horizontalOverflow = HorizontalWrapMode.Overflow;
		label.verticalOverflow = VerticalWrapMode.Overflow;
		label.raycastTarget = false;
		RectTransform rectTransform = label.rectTransform;
		// Anchors and pivot sit at bottom centre, so the text is centred and raised S(18) above
		// the line. Overflow lets long text spill past the 1200 by 24 box instead of wrapping.
		Vector2 pivot = (rectTransform.anchorMax = (rectTransform.anchorMin = new Vector2(0.5f, 0f)));
		rectTransform.pivot = pivot;
		rectTransform.anchoredPosition = new Vector2(0f, FabricUI.S(18f));
		rectTransform.sizeDelta = new Vector2(FabricUI.S(1200f), FabricUI.S(24f));
		return label;
	}

	private static void AddOutline(Text t, Color c, float alpha, float px)
	{
		Outline outline = t.gameObject.AddComponent<Outline>();
		outline.effectColor = new Color(c.r, c.g, c.b, alpha);
		// Positive x and negative y push the outline right and down by px after scaling.
		outline.effectDistance = new Vector2(FabricUI.S(px), -FabricUI.S(px));
	}

	private static void AddShadow(Text t)
	{
		Shadow shadow = t.gameObject.AddComponent<Shadow>();
		shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
		shadow.effectDistance = new Vector2(0f, -FabricUI.S(1f));
	}

	private void LateUpdate()
	{
		if (!Mathf.Approximately(_builtScale, GUIHelper.Scale))
		{
			foreach (Transform item in base.transform)
			{
				Destroy(item.gameObject);
			}
			Build();
		}
		// Re-raised every frame so the overlay draws above siblings added later.
		base.transform.SetAsLastSibling();
		bool lineStyle = Plugin.Config.ApplyProgress == ApplyProgressStyle.Line;
		bool applyRuns = JobProgress.ApplyRuns;
		float now = Time.realtimeSinceStartup;
		// Negative before the finish time, and the Finish branch only accepts 0 up to 0.6 seconds.
		float sinceFinish = now - ReloadCoordinator.ApplyFinishAt;
		if (lineStyle && (applyRuns || ReloadCoordinator.FinishDue))
		{
			// With FinishDue but no running apply, Run gets false and aims the fill at 1.
			Run(applyRuns);
		}
		else if (lineStyle && !applyRuns && sinceFinish >= 0f && sinceFinish < 0.6f)
		{
			Finish(sinceFinish);
		}
		else if (_mode == Mode.Run || _mode == Mode.Fade)
		{
			FadeOut(now);
		}
		else if (_mode == Mode.Finish)
		{
			Hide();
		}
	}

	private void Run(bool runs)
	{
		if (_mode != Mode.Run)
		{
			_frac = 0f;
			_mode = Mode.Run;
			_body.SetActive(true);
		}
		float target = (runs ? JobProgress.ApplyFraction : 1f);
		// Moves at 1/0.16 per second, so a full sweep takes 0.16 s; at 60 fps each step is about
		// 0.104.
		_frac = (KitTween.ReducedMotion ? target : Mathf.MoveTowards(_frac, target, Time.unscaledDeltaTime / 0.16f));
		SetFill(_frac);
		_line.alpha = 1f;
		_flash.alpha = 0f;
		_doneGroup.alpha = 0f;
		// The label shows only while a stage is set or a finish is due.
		_labelGroup.alpha = ((ReloadCoordinator.Stage != default || ReloadCoordinator.FinishDue) ? 1f : 0f);
		string text = Loc.T("Applying packs. Short stutters are normal.");
		if (_label.text != text)
		{
			_label.text = text;
		}
	}

	private void Finish(float age)
	{
		if (_mode != Mode.Finish)
		{
			_mode = Mode.Finish;
			_body.SetActive(true);
		}
		_frac = 1f;
		SetFill(1f);
		// Rise covers the first 0.08 s and fall the remaining 0.52 s; the line holds at 1 during
		// the rise.
		float rise = KitEase.Out.Eval(age / 0.08f);
		float fall = 1f - KitEase.Out.Eval((age - 0.08f) / 0.52f);
		bool reducedMotion = KitTween.ReducedMotion;
		_line.alpha = ((age < 0.08f) ? 1f : fall);
		_flash.alpha = (reducedMotion ? 0f : ((!(age < 0.08f)) ? fall : rise));
		_labelGroup.alpha = 0f;
		// With reduced motion the flash stays off, and the done label holds at 1 until 0.45 s,
		// then fades over 0.15 s to end with the window.
		_doneGroup.alpha = (reducedMotion ? ((age < 0.45f) ? 1f : (1f - KitEase.Out.Eval((age - 0.45f) / 0.15f))) : ((!(age < 0.08f)) ? fall : rise));
	}

	private void FadeOut(float now)
	{
		if (_mode != Mode.Fade)
		{
			_mode = Mode.Fade;
			_fadeFrom = now;
		}
		// For example, 0.1 s after the fade began, t is 0.5.
		float t = (now - _fadeFrom) / 0.2f;
		if (t >= 1f || KitTween.ReducedMotion)
		{
			Hide();
			return;
		}
		float alpha = 1f - KitEase.Out.Eval(t);
		_line.alpha = alpha;
		// Only lowers the label, so it is never brighter than the line.
		_labelGroup.alpha = Mathf.Min(_labelGroup.alpha, alpha);
	}

	private void Hide()
	{
		_mode = Mode.Off;
		_body.SetActive(false);
	}

	private void SetFill(float frac)
	{
		float clamped = Mathf.Clamp01(frac);
		// Near 0 the fill is hidden, because its glows extend past the rect and would show even at
		// zero width.
		bool visible = clamped > 0.001f;
		if (_fill.gameObject.activeSelf != visible)
		{
			_fill.gameObject.SetActive(visible);
		}
		_fill.anchorMax = new Vector2(clamped, 0f);
	}
}
