/*
 * Keeps overlay transforms drawn above their siblings by moving them to the end of the sibling
 * list when needed. Every transform passed to either method is remembered as an overlay for later
 * KeepOnTop checks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Stitchwork.GUI.Kit
{
	public static class KitOrder
	{
		private static readonly HashSet<Transform> _overlays = new HashSet<Transform>();

		public static void KeepOnTop(Transform t)
		{
			_overlays.Add(t);
			Transform parent = t.parent;
			if (parent != null)
			{
				int next = t.GetSiblingIndex() + 1;
				int childCount = parent.childCount;
				// Moves t only if a non-overlay sibling follows it. With siblings [A, O1, O2],
				// where O2 is an overlay, O1 stays put, so overlays already at the end keep their
				// order.
				while (next < childCount)
				{
					if (!_overlays.Contains(parent.GetChild(next)))
					{
						t.SetAsLastSibling();
						break;
					}
					next++;
				}
			}
		}

		public static void KeepAbove(Transform t, Transform under)
		{
			_overlays.Add(t);
			// Acts only when both share a parent and t is not already after under.
			if (!((Object)t.parent != (Object)under.parent) && t.GetSiblingIndex() <= under.GetSiblingIndex())
			{
				t.SetAsLastSibling();
			}
		}
	}
}
