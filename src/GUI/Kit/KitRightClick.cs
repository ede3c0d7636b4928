/*
 * Take claims the right click for the current frame, and Hold keeps it claimed while the holding
 * component stays active.
 */
using UnityEngine;

namespace Stitchwork.GUI.Kit
{
	public static class KitRightClick
	{
		private static int _frame = -1;

		private static Component _over;

		public static bool Taken
		{
			get
			{
				if (_frame != Time.frameCount)
				{
					return _over != null && _over.gameObject.activeInHierarchy;
				}
				return true;
			}
		}

		public static void Take()
		{
			_frame = Time.frameCount;
		}

		public static void Hold(Component who, bool on)
		{
			if (on)
			{
				_over = who;
			}
			else if ((Object)_over == (Object)who)
			{
				_over = null;
			}
		}
	}
}
