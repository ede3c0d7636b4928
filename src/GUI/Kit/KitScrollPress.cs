/*
 * Sits on a scrollbar and mirrors pointer press and release into the linked thumb's Pressed flag.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Stitchwork.GUI.Kit
{
	internal sealed class KitScrollPress : UnityEngine.MonoBehaviour, IPointerDownHandler, IEventSystemHandler, IPointerUpHandler
	{
		internal KitScrollThumb Thumb;

		public void OnPointerDown(PointerEventData e)
		{
			if ((Object)Thumb != (Object)null)
			{
				Thumb.Pressed = true;
			}
		}

		public void OnPointerUp(PointerEventData e)
		{
			if ((Object)Thumb != (Object)null)
			{
				Thumb.Pressed = false;
			}
		}

		/// <summary>
		/// Clears the flag on disable, so it doesn't stay set if the bar is hidden mid-press.
		/// </summary>
		private void OnDisable()
		{
			if ((Object)Thumb != (Object)null)
			{
				Thumb.Pressed = false;
			}
		}
	}
}
