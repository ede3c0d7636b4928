using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
	/// <summary>
	/// Reused stack of status lines; each entry has a head label and an indented detail label.
	/// </summary>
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
		/// Rows are reused by index and created only when the list grows. Extras are hidden, not
		/// destroyed. Text after the first newline goes to the detail line, e.g. "Saved\na/b" gives
		/// head "Saved" and detail "a/b". Null text counts as empty.
		/// </summary>
		public void Set(List<(string text, Color color)> lines)
		{
			for (int i = 0; i < lines.Count; i++)
			{
				if (i == _lines.Count)
				{
					_lines.Add(NewLine());
				}
				(GameObject go, Text headLine, Text detailLine) tuple = _lines[i];
				GameObject item = tuple.go;
				Text item2 = tuple.headLine;
				Text item3 = tuple.detailLine;
				string text = lines[i].text ?? "";
				int num = text.IndexOf('\n');
				string text2 = ((num >= 0) ? text.Substring(0, num) : text);
				string text3 = ((num >= 0) ? text.Substring(num + 1) : null);
				if (item2.text != text2)
				{
					item2.text = text2;
				}
				((Graphic)item2).color = lines[i].color;
				((Component)((Component)item3).transform.parent).gameObject.SetActive(text3 != null);
				if (text3 != null)
				{
					if (item3.text != text3)
					{
						item3.text = text3;
					}
					Color color = lines[i].color;
					((Graphic)item3).color = ((color == GUIHelper.ColMuted) ? GUIHelper.ColFaint : new Color(color.r, color.g, color.b, color.a * 0.8f));
				}
				if (!item.activeSelf)
				{
					item.SetActive(true);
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
			GameObject gameObject = FabricUI.CreateVerticalGroup(Root.transform, "Line");
			Text item = KitParts.Label(gameObject.transform, "", _size, GUIHelper.ColMuted, wrap: true);
			Text item2 = KitParts.Label(FabricUI.CreateVerticalGroup(gameObject.transform, "Detail", 0f, new RectOffset(FabricUI.SI(12f), 0, 0, 0)).transform, "", _size, GUIHelper.ColFaint, wrap: true);
			return (gameObject, item, item2);
		}
	}
}
