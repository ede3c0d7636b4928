/*
 * Drives a vertical scrollbar for a ScrollRect. Attach unhooks the bar from the ScrollRect and
 * lets bar changes set the scroll position. Each LateUpdate shows the bar only when the content
 * overflows, sizes the handle and mirrors the scroll position back without notification.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Stitchwork.GUI.Kit
{
	public sealed class KitScrollThumb : MonoBehaviour
	{
		private const float MinLengthBase = 32f;

		private ScrollRect _scroll;

		private RectTransform _viewport;

		private RectTransform _track;

		private float _gap;

		private bool _shown = true;

		public Scrollbar Bar { get; private set; }

		public bool Pressed { get; internal set; }

		internal static KitScrollThumb Attach(ScrollRect scroll, Scrollbar bar, RectTransform viewport, float gap)
		{
			KitScrollThumb kitScrollThumb = scroll.gameObject.AddComponent<KitScrollThumb>();
			kitScrollThumb._scroll = scroll;
			kitScrollThumb.Bar = bar;
			kitScrollThumb._viewport = viewport;
			kitScrollThumb._track = (RectTransform)(object)((Component)bar).transform;
			kitScrollThumb._gap = gap;
			scroll.verticalScrollbar = null;
			((UnityEvent<float>)(object)bar.onValueChanged).AddListener((UnityAction<float>)delegate(float v)
			{
				scroll.verticalNormalizedPosition = v;
			});
			((Component)bar).gameObject.AddComponent<KitScrollPress>().Thumb = kitScrollThumb;
			return kitScrollThumb;
		}

		private void LateUpdate()
		{
			float height = _scroll.content.rect.height;
			float height2 = _viewport.rect.height;
			// Half a unit of tolerance keeps the bar hidden when content only just fits. It also
			// ensures the content height is positive before the division below.
			bool flag = height > height2 + 0.5f;
			if (flag != _shown)
			{
				_shown = flag;
				((Component)Bar).gameObject.SetActive(flag);
				// The viewport's right edge moves in by gap only while the bar shows.
				_viewport.offsetMax = new Vector2(flag ? (0f - _gap) : 0f, _viewport.offsetMax.y);
			}
			if (!flag)
			{
				Pressed = false;
				return;
			}
			float height3 = _track.rect.height;
			float num = ((height3 > 0f) ? Mathf.Min(1f, FabricUI.S(32f) / height3) : 0f);
			// Handle size is the visible fraction, floored at S(32) of the track and capped at 1.
			// For example, a viewport of 300 over content of 1200 gives 0.25.
			Bar.size = Mathf.Max(height2 / height, num);
			Bar.SetValueWithoutNotify(_scroll.verticalNormalizedPosition);
		}
	}
}
