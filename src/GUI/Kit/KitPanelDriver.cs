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
				if ((Object)_panel == (Object)null)
				{
					_panel = GetComponentInParent<KitPanel>(true);
				}
				return (Object)_panel != (Object)null && !_panel.ContentShown;
			}
		}
	}
}
