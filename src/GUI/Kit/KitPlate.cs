using System;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
	/// <summary>
	/// Framed card with a header lamp, title and tag. Its shadow is a separate sibling kept in
	/// place by Follow.
	/// </summary>
	public sealed class KitPlate
	{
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
			KitPlate kitPlate = new KitPlate();
			// The shadow is created before the card, so as an earlier sibling it draws beneath it.
			GameObject gameObject = new GameObject(name + "Shadow", new Type[1] { typeof(RectTransform) });
			gameObject.transform.SetParent(parent, false);
			kitPlate._shadowImg = gameObject.AddComponent<Image>();
			kitPlate._shadowImg.sprite = KitSprites.SoftShadow(FabricUI.SI(10f), FabricUI.SI(32f));
			kitPlate._shadowImg.type = Image.Type.Sliced;
			((Graphic)kitPlate._shadowImg).color = new Color(0f, 0f, 0f, 0.5f);
			((Graphic)kitPlate._shadowImg).raycastTarget = false;
			kitPlate._shadow = (RectTransform)(object)gameObject.transform;
			GameObject gameObject2 = FabricUI.CreateVerticalGroup(parent, name, gap, padding);
			kitPlate.Rect = (RectTransform)(object)gameObject2.transform;
			// Width comes from the scaled base; the height of 0 is replaced by the
			// ContentSizeFitter's preferred height.
			kitPlate.Rect.sizeDelta = new Vector2(FabricUI.S(widthBase), 0f);
			gameObject2.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
			kitPlate.Group = gameObject2.AddComponent<CanvasGroup>();
			Image image = gameObject2.AddComponent<Image>();
			image.sprite = FabricUI.CreateRoundedSprite(FabricUI.SI(10f), FabricUI.SI(24f));
			image.type = Image.Type.Sliced;
			((Graphic)image).color = new Color(GUIHelper.ColSurface.r, GUIHelper.ColSurface.g, GUIHelper.ColSurface.b, fillAlpha);
			((Graphic)image).raycastTarget = false;
			FabricUI.AddBorder(gameObject2, GUIHelper.ColBorderHi, 10, 1);
			kitPlate.Head = KitParts.Row(gameObject2.transform, "Head", 8f);
			GameObject gameObject3 = new GameObject("Lamp", new Type[1] { typeof(RectTransform) });
			gameObject3.transform.SetParent(kitPlate.Head, false);
			FabricUI.AddLayout(gameObject3, FabricUI.S(14f), FabricUI.S(5f), FabricUI.S(14f), FabricUI.S(5f));
			// Two glow layers: a wide one set to 0.2 alpha and a tight one set to 0.6 by SetLamp.
			// Both stay clear until SetLamp is called.
			kitPlate._glow = Glow(gameObject3.transform, 8f, 1f);
			kitPlate._near = Glow(gameObject3.transform, 4f, 0f);
			FabricUI.SetStretch((RectTransform)(object)KitParts.Layer(gameObject3.transform, "Core", FabricUI.CreateRoundedSprite(FabricUI.SI(3f), FabricUI.SI(8f)), new Color(GUIHelper.ColLampCore.r, GUIHelper.ColLampCore.g, GUIHelper.ColLampCore.b, 0.9f), stretch: true, ignoreLayout: false).rectTransform);
			kitPlate.Title = KitParts.Label(kitPlate.Head, "", titleSize, GUIHelper.ColText, wrap: false);
			kitPlate.Title.fontStyle = FontStyle.Bold;
			KitParts.Clip(kitPlate.Title);
			FabricUI.AddLayout(((Component)kitPlate.Title).gameObject, 0f, -1f, -1f, -1f, 1f);
			kitPlate.Tag = KitParts.Label(kitPlate.Head, "", 12, GUIHelper.ColFaint, wrap: false);
			KitLetterSpacing.Set(kitPlate.Tag, 0.08f);
			return kitPlate;
		}

		private static Image Glow(Transform parent, float blur, float spread)
		{
			Image image = KitParts.Layer(parent, "Glow", KitSprites.SoftShadow(FabricUI.SI(3f + spread), FabricUI.SI(blur)), Color.clear, stretch: true, ignoreLayout: false);
			float num = FabricUI.S(spread + blur);
			// The glow reaches past the lamp by spread plus blur on every side, e.g. blur 8 and
			// spread 1 give 9 scaled units.
			FabricUI.SetStretch(((Graphic)image).rectTransform, 0f - num, 0f - num, 0f - num, 0f - num);
			return image;
		}

		public void SetLamp(Color c, bool lit = true)
		{
			((Graphic)_glow).color = new Color(c.r, c.g, c.b, lit ? 0.2f : 0f);
			((Graphic)_near).color = new Color(c.r, c.g, c.b, lit ? 0.6f : 0f);
		}

		/// <summary>
		/// Card and shadow switch together; SetActive is called only on an actual change.
		/// </summary>
		public void SetActive(bool on)
		{
			if (((Component)Rect).gameObject.activeSelf != on)
			{
				((Component)Rect).gameObject.SetActive(on);
			}
			if (((Component)_shadow).gameObject.activeSelf != on)
			{
				((Component)_shadow).gameObject.SetActive(on);
			}
		}

		/// <summary>
		/// Call after the card moves or resizes, because the shadow copies the card's current
		/// state. The shadow is 32 scaled units larger on each side and shifted by pivot so it
		/// stays centred, then dropped 12. Pivot (0.5,0.5) gives offset (0,-12); pivot (0,1) gives
		/// (-32,20).
		/// </summary>
		public void Follow()
		{
			bool activeSelf = ((Component)Rect).gameObject.activeSelf;
			if (((Component)_shadow).gameObject.activeSelf != activeSelf)
			{
				((Component)_shadow).gameObject.SetActive(activeSelf);
			}
			if (activeSelf)
			{
				float num = FabricUI.S(32f);
				_shadow.anchorMin = Rect.anchorMin;
				_shadow.anchorMax = Rect.anchorMax;
				_shadow.pivot = Rect.pivot;
				_shadow.sizeDelta = Rect.rect.size + new Vector2(2f * num, 2f * num);
				Vector2 pivot = Rect.pivot;
				_shadow.anchoredPosition = Rect.anchoredPosition + new Vector2((2f * pivot.x - 1f) * num, (2f * pivot.y - 1f) * num - FabricUI.S(12f));
				((Graphic)_shadowImg).color = new Color(0f, 0f, 0f, 0.5f * Group.alpha);
				((Transform)_shadow).SetSiblingIndex(Mathf.Max(0, ((Transform)Rect).GetSiblingIndex() - 1));
			}
		}
	}
}
