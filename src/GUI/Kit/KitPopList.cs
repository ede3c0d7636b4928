/*
 * A dropdown-style popup of rows shown under an opener inside a host transform. Callers flip
 * IsOpen with Toggle or TickClose and fill Rows when NeedsRows reports a new signature. Place
 * positions the popup and Sync applies its visibility. Only Sync and Close change whether the root
 * is active. While open, the popup is registered with KitCancel, so KitCancel.Pending reports
 * true.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
	public sealed class KitPopList
	{
		/// <summary>
		/// A shared buffer for GetWorldCorners, reused across all instances.
		/// </summary>
		private static readonly Vector3[] Corners = new Vector3[4];

		public bool IsOpen;

		private GameObject _root;

		private Transform _host;

		private string _sig;

		public RectTransform Rows { get; private set; }

		public static KitPopList Create(Transform host, string name)
		{
			KitPopList list = new KitPopList
			{
				_host = host
			};
			list._root = new GameObject(name, typeof(RectTransform));
			list._root.transform.SetParent(host, false);
			FabricUI.AddLayout(list._root, -1f, -1f, -1f, -1f, -1f, -1f, ignoreLayout: true);
			RectTransform rectTransform = (RectTransform)list._root.transform;
			rectTransform.anchorMin = rectTransform.anchorMax = rectTransform.pivot = new Vector2(0f, 1f);
			FabricUI.SetStretch(KitParts.Layer(list._root.transform, "Shadow", KitSprites.SoftShadow(FabricUI.SI(4f), FabricUI.SI(24f)), new Color(0f, 0f, 0f, 0.5f), stretch: false).rectTransform, -FabricUI.S(24f), -FabricUI.S(24f), -FabricUI.S(14f), -FabricUI.S(34f));
			Image card = KitParts.Layer(list._root.transform, "Card", FabricUI.CreateRoundedSprite(FabricUI.SI(4f), FabricUI.SI(12f)), GUIHelper.ColSurface2);
			card.raycastTarget = true;
			FabricUI.AddBorder(card.gameObject, GUIHelper.ColBorderHi, 4);
			GameObject scroll = FabricUI.CreateScrollView(card.transform, "Rows");
			FabricUI.SetStretch((RectTransform)scroll.transform, FabricUI.S(4f), FabricUI.S(4f), FabricUI.S(4f), FabricUI.S(4f));
			list.Rows = scroll.GetComponent<ScrollRect>().content;
			VerticalLayoutGroup layout = list.Rows.GetComponent<VerticalLayoutGroup>();
			layout.padding = new RectOffset(0, 0, 0, 0);
			layout.spacing = 0f;
			list._root.SetActive(false);
			return list;
		}

		public void Toggle()
		{
			IsOpen = !IsOpen;
			// Clearing the signature makes the next NeedsRows call rebuild the rows.
			_sig = null;
		}

		public void Place(RectTransform opener, float width, int rowCount, float rowHeight)
		{
			RectTransform rectTransform = (RectTransform)_root.transform;
			opener.GetWorldCorners(Corners);
			// Corner 0 is the opener's bottom-left, and the list hangs from it S(2) lower.
			Vector3 corner = _host.InverseTransformPoint(Corners[0]);
			rectTransform.localPosition = new Vector3(corner.x, corner.y - FabricUI.S(2f), 0f);
			// Height fits one to eight rows plus the S(4) inset at each end. For example, 12 rows
			// of 24 give 8 × 24 + S(8), and the rest scroll.
			rectTransform.sizeDelta = new Vector2(width, Mathf.Clamp(rowCount, 1, 8) * rowHeight + FabricUI.S(8f));
			_root.transform.SetAsLastSibling();
		}

		public bool NeedsRows(string sig)
		{
			// An unchanged signature keeps the existing rows. A new one clears them and returns
			// true so the caller refills them.
			if (sig == _sig)
			{
				return false;
			}
			_sig = sig;
			FabricUI.ClearChildren(Rows);
			return true;
		}

		public void Sync()
		{
			_root.SetActive(IsOpen);
			KitCancel.Wait(_root, IsOpen);
		}

		public void Close()
		{
			IsOpen = false;
			if (_root != null)
			{
				_root.SetActive(false);
				KitCancel.Wait(_root, on: false);
			}
		}

		public bool TickClose(GameObject opener, GameObject otherOpener)
		{
			if (!IsOpen)
			{
				return false;
			}
			// A right click anywhere closes the list and is marked taken for this frame. A left
			// click closes it only when outside the list and both openers.
			bool rightClick = Input.GetMouseButtonDown(1);
			bool clickOutside = Input.GetMouseButtonDown(0) && !Over(_root) && !Over(opener) && !Over(otherOpener);
			if (rightClick)
			{
				KitRightClick.Take();
			}
			if (!rightClick && !clickOutside)
			{
				return false;
			}
			IsOpen = false;
			// Leaves the root active, so the caller applies the change with Sync.
			return true;
		}

		private static bool Over(GameObject go)
		{
			if (go != null && go.activeInHierarchy)
			{
				// A null camera is what screen-space overlay canvases use.
				return RectTransformUtility.RectangleContainsScreenPoint((RectTransform)go.transform, Input.mousePosition, null);
			}
			return false;
		}
	}
}
