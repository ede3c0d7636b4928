/*
 * Implements drag and click handlers that do nothing, so the EventSystem delivers these events
 * here instead of to a parent that handles them.
 */
using UnityEngine.EventSystems;

namespace Stitchwork.GUI.Kit
{
	public sealed class KitPageSink : UnityEngine.MonoBehaviour, IBeginDragHandler, IEventSystemHandler, IDragHandler, IEndDragHandler, IPointerClickHandler
	{
		public void OnBeginDrag(PointerEventData e)
		{
		}

		public void OnDrag(PointerEventData e)
		{
		}

		public void OnEndDrag(PointerEventData e)
		{
		}

		public void OnPointerClick(PointerEventData e)
		{
		}
	}
}
