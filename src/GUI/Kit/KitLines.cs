/*
 * Shows a list of coloured text lines in a vertical group, reusing a pool of line objects. Set
 * walks the given lines and creates a line object only when the pool is short. It hides pooled
 * lines beyond the count, and the pool never shrinks. Each line has a head label and an indented
 * detail label, which appears only when the text contains a newline.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
	public sealed class KitLines
	{
		private readonly List<(GameObject go, Text headLine, Text detailLine)> _lines = new List<(GameObject, Text, Text)>();

		private int _size;

		public GameObject Root { get; private set; }

		public static KitLines Create(Transform parent, string name, int size = 13, float spacing = 2f)
		{
			return new KitLines
			{
				_size = size,
				Root = FabricUI.CreateVerticalGroup(parent, name, spacing)
			};
		}

		/// <summary>
		/// The lines argument must not be null. A null text counts as empty.
		/// </summary>
		public void Set(List<(string text, Color color)> lines)
		{
			for (int i = 0; i < lines.Count; i++)
			{
				if (i == _lines.Count)
				{
					_lines.Add(NewLine());
				}
				var (go, head, detail) = _lines[i];
				string text = lines[i].text ?? "";
				// Splits at the first newline only, so "A\nB\nC" gives head "A" and detail "B\nC".
				int newline = text.IndexOf('\n');
				string headText = ((newline >= 0) ? text.Substring(0, newline) : text);
				string detailText = ((newline >= 0) ? text.Substring(newline + 1) : null);
				if (head.text != headText)
				{
					head.text = headText;
				}
				head.color = lines[i].color;
				// Toggles the indented Detail group that holds the detail label, so its left
				// padding also vanishes when there is no detail.
				detail.transform.parent.gameObject.SetActive(detailText != null);
				if (detailText != null)
				{
					if (detail.text != detailText)
					{
						detail.text = detailText;
					}
					Color color = lines[i].color;
					// Muted heads get the faint detail colour. Any other colour keeps its hue at
					// 80% alpha, so alpha 1 becomes 0.8.
					detail.color = ((color == GUIHelper.ColMuted) ? GUIHelper.ColFaint : new Color(color.r, color.g, color.b, color.a * 0.8f));
				}
				if (!go.activeSelf)
				{
					go.SetActive(true);
				}
			}
			for (int j = lines.Count; j < _lines.Count; j++)
			{
				if (_lines[j].go.activeSelf)
				{
					_lines[j].go.SetActive(false);
				}
			}
		}

		private (GameObject go, Text headLine, Text detailLine) NewLine()
		{
			GameObject line = FabricUI.CreateVerticalGroup(Root.transform, "Line");
			Text head = KitParts.Label(line.transform, "", _size, GUIHelper.ColMuted, wrap: true);
			Text detail = KitParts.Label(FabricUI.CreateVerticalGroup(line.transform, "Detail", 0f, new RectOffset(FabricUI.SI(12f), 0, 0, 0)).transform, "", _size, GUIHelper.ColFaint, wrap: true);
			return (line, head, detail);
		}
	}
}
