/*
 * Forwards pointer enter, exit and left-button clicks on its GameObject to the Click and Hover
 * delegates, either of which may be left unset.
 */
using System;
using UnityEngine.EventSystems;

namespace Stitchwork.GUI.Kit
{
	public sealed class KitClickable : UnityEngine.MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerClickHandler
	{
		public Action Click;

		public Action<bool> Hover;

		public void OnPointerEnter(PointerEventData e)
		{
			Hover?.Invoke(obj: true);
		}

		public void OnPointerExit(PointerEventData e)
		{
			Hover?.Invoke(obj: false);
		}

		public void OnPointerClick(PointerEventData e)
		{
			// Right and middle clicks are ignored.
			if (e.button == PointerEventData.InputButton.Left)
			{
				Click?.Invoke();
			}
		}

		/// <summary>
		/// Reports hover off when disabled, so a listener's hover state clears even if the object
		/// is hidden while under the pointer.
		/// </summary>
		private void OnDisable()
		{
			Hover?.Invoke(obj: false);
		}
	}
}
