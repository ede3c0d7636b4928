/*
 * Base for behaviours that ask whether the nearest KitPanel above them, found even when inactive
 * and then cached, is hiding its content.
 */
using UnityEngine;

namespace Stitchwork.GUI.Kit
{
	public abstract class KitPanelDriver : MonoBehaviour
	{
		private KitPanel _panel;

		protected bool ContentHidden
		{
			get
			{
				if (_panel == null)
				{
					_panel = GetComponentInParent<KitPanel>(true);
				}
				// Returns false when no panel is found, and the search repeats on each call until
				// one is.
				return _panel != null && !_panel.ContentShown;
			}
		}
	}
}
