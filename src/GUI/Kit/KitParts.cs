/*
 * Static builders for the kit's UI pieces, mostly layered on FabricUI helpers. Decorative images
 * are created with raycasting off, so they don't block clicks on what lies beneath. SelectableRow
 * and MarkSelected work as a pair through a child named Selected. MarkPaths produces rich-text
 * markup for labels that keep ink on.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
	public static class KitParts
	{
		private static readonly Regex PathLike = new Regex("\\S*/\\S*", RegexOptions.Compiled);

		public static Text Label(Transform parent, string text, int size, Color color, bool wrap = false, bool ink = true, bool center = false)
		{
			Text label = FabricUI.CreateText(parent, "Text", text, size, color, center ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft).GetComponent<Text>();
			// Without ink, markup characters show as they are.
			label.supportRichText = ink;
			// Wrapping switches the alignment to top-left, overriding center.
			if (wrap)
			{
				label.alignment = TextAnchor.UpperLeft;
				label.horizontalOverflow = HorizontalWrapMode.Wrap;
				label.gameObject.AddComponent<KitTextHeight>();
			}
			return label;
		}

		public static void Clip(Text t)
		{
			t.horizontalOverflow = HorizontalWrapMode.Wrap;
			t.verticalOverflow = VerticalWrapMode.Truncate;
		}

		public static Transform Row(Transform parent, string name, float spacing = 0f)
		{
			return FabricUI.CreateHorizontalGroup(parent, name, spacing).transform;
		}

		public static void Spacer(Transform row)
		{
			GameObject gameObject = new GameObject("Spacer", typeof(RectTransform));
			gameObject.transform.SetParent(row, false);
			FabricUI.AddLayout(gameObject, 0f, -1f, -1f, -1f, 1f, -1f);
		}

		public static void OnEnter(InputField field, Action act)
		{
			// onEndEdit also fires when focus is lost, so the key check runs act only for edits
			// ended with Return or keypad Enter in that frame.
			field.onEndEdit.AddListener(delegate
			{
				if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
				{
					act();
				}
			});
		}

		public static InputField Field(Transform parent, string name, string placeholder, string value)
		{
			GameObject go = FabricUI.CreateInputField(parent, name, placeholder);
			FabricUI.AddLayout(go, 0f, FabricUI.S(28f), -1f, FabricUI.S(28f), 1f);
			InputField field = go.GetComponent<InputField>();
			field.textComponent.fontSize = FabricUI.FontSize(14);
			// A null value shows as an empty field.
			field.text = value ?? "";
			return field;
		}

		public static Image Icon(Transform parent, string icon, Color color, float size = 16f)
		{
			GameObject gameObject = new GameObject("Icon", typeof(RectTransform));
			gameObject.transform.SetParent(parent, false);
			Image image = gameObject.AddComponent<Image>();
			// A null icon leaves the image without a sprite, drawing a plain tinted square of side
			// S(size).
			image.sprite = ((icon != null) ? KitAssets.ButtonIcon(icon) : null);
			image.color = color;
			image.preserveAspect = true;
			image.raycastTarget = false;
			FabricUI.AddLayout(gameObject, FabricUI.S(size), FabricUI.S(size), FabricUI.S(size), FabricUI.S(size));
			return image;
		}

		public static Image Layer(Transform parent, string name, Sprite sprite, Color color, bool stretch = true, bool ignoreLayout = false)
		{
			GameObject gameObject = new GameObject(name, typeof(RectTransform));
			gameObject.transform.SetParent(parent, false);
			Image image = gameObject.AddComponent<Image>();
			image.sprite = sprite;
			image.type = Image.Type.Sliced;
			image.color = color;
			image.raycastTarget = false;
			// An ignored layout element keeps the layer out of the parent's layout group, so it
			// can sit behind or over the laid-out content.
			if (ignoreLayout)
			{
				FabricUI.AddLayout(gameObject, -1f, -1f, -1f, -1f, -1f, -1f, ignoreLayout: true);
			}
			if (stretch)
			{
				FabricUI.SetStretch((RectTransform)gameObject.transform);
			}
			return image;
		}

		public static RawImage RawLayer(Transform parent, string name, Texture texture, Color color)
		{
			GameObject gameObject = new GameObject(name, typeof(RectTransform));
			gameObject.transform.SetParent(parent, false);
			RawImage rawImage = gameObject.AddComponent<RawImage>();
			rawImage.texture = texture;
			rawImage.color = color;
			rawImage.raycastTarget = false;
			FabricUI.SetStretch((RectTransform)gameObject.transform);
			return rawImage;
		}

		public static Image EdgeBar(Transform parent, string name, Color color)
		{
			// Makes a thin bar on the parent's left edge, S(3) wide and full height less S(3) at
			// top and bottom, outside any layout.
			Image image = Layer(parent, name, null, color, stretch: false, ignoreLayout: true);
			RectTransform rectTransform = image.rectTransform;
			rectTransform.anchorMin = Vector2.zero;
			rectTransform.anchorMax = new Vector2(0f, 1f);
			rectTransform.pivot = new Vector2(0f, 0.5f);
			rectTransform.offsetMin = new Vector2(0f, FabricUI.S(3f));
			rectTransform.offsetMax = new Vector2(FabricUI.S(3f), -FabricUI.S(3f));
			return image;
		}

		public static void Share(KitButton b, float weight = 1f)
		{
			b.Share(weight);
		}

		public static Text QuietHeader(Transform parent, string text)
		{
			Text header = Label(parent, text.ToUpperInvariant(), 13, GUIHelper.ColMuted, wrap: false);
			header.fontStyle = FontStyle.Bold;
			KitLetterSpacing.Set(header, 0.04f);
			return header;
		}

		public static void SelectableRow(GameObject row)
		{
			// A clear Image gives the row a raycast target, so hover events reach it, and carries
			// the hover and selection tints.
			Image bg = row.AddComponent<Image>();
			bg.color = Color.clear;
			// A hidden S(2)-wide accent strip on the left edge, whose active state marks the row
			// as selected.
			GameObject line = new GameObject("Selected", typeof(RectTransform));
			line.transform.SetParent(row.transform, false);
			Image accent = line.AddComponent<Image>();
			accent.color = GUIHelper.ColText;
			accent.raycastTarget = false;
			FabricUI.AddLayout(line, -1f, -1f, -1f, -1f, -1f, -1f, ignoreLayout: true);
			RectTransform lineRect = (RectTransform)line.transform;
			lineRect.anchorMin = Vector2.zero;
			lineRect.anchorMax = new Vector2(0f, 1f);
			lineRect.pivot = new Vector2(0f, 0.5f);
			lineRect.offsetMin = Vector2.zero;
			lineRect.offsetMax = new Vector2(FabricUI.S(2f), 0f);
			line.SetActive(false);
			row.AddComponent<KitClickable>().Hover = delegate(bool on)
			{
				// While the row is selected, hover leaves the background alone so MarkSelected's
				// tint stays.
				if (!line.activeSelf)
				{
					bg.color = (on ? GUIHelper.ColSurface1 : Color.clear);
				}
			};
		}

		public static void MarkSelected(RectTransform row, bool selected)
		{
			// Needs a row prepared by SelectableRow, because otherwise Find finds no Selected
			// child.
			row.Find("Selected").gameObject.SetActive(selected);
			row.GetComponent<Image>().color = (selected ? new Color(1f, 1f, 1f, 0.08f) : Color.clear);
		}

		public static string MarkPaths(string text)
		{
			int fs = FabricUI.FontSize(13);
			// Wraps every whitespace-free run containing a slash in colour and size tags, so "see
			// a/b" becomes "see " followed by a/b inside those tags. The result only renders in a
			// label with rich text on.
			return PathLike.Replace(text, (Match m) => $"<color=#F2F1EE><size={fs}>{m.Value}</size></color>");
		}
	}
}
