/*
 * Builds a floating card with a fixed width and content-driven height, plus a soft drop shadow.
 * Its header row holds a glowing status lamp, a bold title and a small tag. The shadow is a
 * separate sibling created before the card, so it does not move, resize or fade with the card on
 * its own. Follow copies the card's anchors, size, position, alpha and order onto the shadow and
 * must be called whenever the card changes. SetActive shows and hides both together, and SetLamp
 * tints the lamp's two glow layers.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
	public sealed class KitPlate
	{
		/// <summary>
		/// Blur sizes both the shadow sprite's softness and the margin Follow adds around the card.
		/// </summary>
		private const float Blur = 32f;

		private const float Drop = 12f;

		private Image _glow;

		private Image _near;

		private Image _shadowImg;

		private RectTransform _shadow;

		public RectTransform Rect { get; private set; }

		public CanvasGroup Group { get; private set; }

		public Transform Head { get; private set; }

		public Text Title { get; private set; }

		public Text Tag { get; private set; }

		public static KitPlate Create(Transform parent, string name, float widthBase, RectOffset padding, float gap, int titleSize = 15, float fillAlpha = 0.94f)
		{
			KitPlate plate = new KitPlate();
			GameObject shadow = new GameObject(name + "Shadow", typeof(RectTransform));
			shadow.transform.SetParent(parent, false);
			plate._shadowImg = shadow.AddComponent<Image>();
			plate._shadowImg.sprite = KitSprites.SoftShadow(FabricUI.SI(10f), FabricUI.SI(Blur));
			plate._shadowImg.type = Image.Type.Sliced;
			plate._shadowImg.color = new Color(0f, 0f, 0f, 0.5f);
			plate._shadowImg.raycastTarget = false;
			plate._shadow = (RectTransform)shadow.transform;
			GameObject card = FabricUI.CreateVerticalGroup(parent, name, gap, padding);
			plate.Rect = (RectTransform)card.transform;
			plate.Rect.sizeDelta = new Vector2(FabricUI.S(widthBase), 0f);
			// Width stays at S(widthBase), while the fitter sets the height to the content's
			// preferred height.
			card.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			plate.Group = card.AddComponent<CanvasGroup>();
			Image fill = card.AddComponent<Image>();
			fill.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(10f), FabricUI.SI(24f));
			fill.type = Image.Type.Sliced;
			fill.color = new Color(GUIHelper.ColSurface.r, GUIHelper.ColSurface.g, GUIHelper.ColSurface.b, fillAlpha);
			fill.raycastTarget = false;
			FabricUI.AddBorder(card, GUIHelper.ColBorderHi, 10, 1);
			plate.Head = KitParts.Row(card.transform, "Head", 8f);
			GameObject lamp = new GameObject("Lamp", typeof(RectTransform));
			lamp.transform.SetParent(plate.Head, false);
			FabricUI.AddLayout(lamp, FabricUI.S(14f), FabricUI.S(5f), FabricUI.S(14f), FabricUI.S(5f));
			// The outer and inner glows start clear, and only SetLamp gives them colour.
			plate._glow = Glow(lamp.transform, 8f, 1f);
			plate._near = Glow(lamp.transform, 4f, 0f);
			FabricUI.SetStretch(KitParts.Layer(lamp.transform, "Core", FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(8f)), new Color(GUIHelper.ColLampCore.r, GUIHelper.ColLampCore.g, GUIHelper.ColLampCore.b, 0.9f), stretch: true, ignoreLayout: false).rectTransform);
			plate.Title = KitParts.Label(plate.Head, "", titleSize, GUIHelper.ColText, wrap: false);
			plate.Title.fontStyle = FontStyle.Bold;
			KitParts.Clip(plate.Title);
			FabricUI.AddLayout(plate.Title.gameObject, 0f, -1f, -1f, -1f, 1f);
			plate.Tag = KitParts.Label(plate.Head, "", 12, GUIHelper.ColFaint, wrap: false);
			KitLetterSpacing.Set(plate.Tag, 0.08f);
			return plate;
		}

		private static Image Glow(Transform parent, float blur, float spread)
		{
			// The glow reaches S(spread + blur) past the lamp on every side, so its soft edge
			// falls outside the core.
			Image image = KitParts.Layer(parent, "Glow", KitSprites.SoftShadow(FabricUI.SI(3f + spread), FabricUI.SI(blur)), Color.clear, stretch: true, ignoreLayout: false);
			float reach = FabricUI.S(spread + blur);
			FabricUI.SetStretch(image.rectTransform, -reach, -reach, -reach, -reach);
			return image;
		}

		public void SetLamp(Color c, bool lit = true)
		{
			// With lit false the glows go fully transparent but keep the colour.
			_glow.color = new Color(c.r, c.g, c.b, lit ? 0.2f : 0f);
			_near.color = new Color(c.r, c.g, c.b, lit ? 0.6f : 0f);
		}

		public void SetActive(bool on)
		{
			if (Rect.gameObject.activeSelf != on)
			{
				Rect.gameObject.SetActive(on);
			}
			if (_shadow.gameObject.activeSelf != on)
			{
				_shadow.gameObject.SetActive(on);
			}
		}

		public void Follow()
		{
			bool activeSelf = Rect.gameObject.activeSelf;
			if (_shadow.gameObject.activeSelf != activeSelf)
			{
				_shadow.gameObject.SetActive(activeSelf);
			}
			if (activeSelf)
			{
				float blur = FabricUI.S(Blur);
				_shadow.anchorMin = Rect.anchorMin;
				_shadow.anchorMax = Rect.anchorMax;
				_shadow.pivot = Rect.pivot;
				// Grows the shadow by blur on each side. The pivot term keeps that growth centred:
				// pivot (0, 1) shifts it by (-blur, +blur) before the Drop offset moves it down.
				_shadow.sizeDelta = Rect.rect.size + new Vector2(2f * blur, 2f * blur);
				Vector2 pivot = Rect.pivot;
				_shadow.anchoredPosition = Rect.anchoredPosition + new Vector2((2f * pivot.x - 1f) * blur, (2f * pivot.y - 1f) * blur - FabricUI.S(Drop));
				// Shadow opacity scales with the card's CanvasGroup alpha, peaking at 0.5.
				_shadowImg.color = new Color(0f, 0f, 0f, 0.5f * Group.alpha);
				// Places the shadow just before the card in sibling order so it draws beneath it.
				_shadow.SetSiblingIndex(Mathf.Max(0, Rect.GetSiblingIndex() - 1));
			}
		}
	}
}
