/*
 * Converts the target's rect centre into the content's local space and sets normalized scroll
 * positions from it. An axis where the content fits inside the viewport is left untouched.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Core
{
	public static class UIExtensions
	{
		/// <summary>
		/// Scrolls so that the target sits in the middle of the scroll rect's viewport
		/// </summary>
		public static void ScrollToCenter(this ScrollRect scrollRect, RectTransform target)
		{
			RectTransform content = scrollRect.content;
			// Without a viewport the scroll rect's own transform is used as the view.
			RectTransform viewport = scrollRect.viewport ? scrollRect.viewport : (RectTransform)scrollRect.transform;
			Vector3 targetCenter = content.InverseTransformPoint(target.TransformPoint(target.rect.center));
			Rect contentRect = content.rect;
			Vector2 viewSize = viewport.rect.size;

			if (contentRect.width > viewSize.x)
			{
				// Example: content 1000 wide from xMin 0, viewport 400, target centre at 500 gives
				// (500 - 0 - 200) / 600 = 0.5; the clamp keeps targets near an edge in range.
				scrollRect.horizontalNormalizedPosition = Mathf.Clamp01((targetCenter.x - contentRect.xMin - viewSize.x / 2) / (contentRect.width - viewSize.x));
			}
			if (contentRect.height > viewSize.y)
			{
				scrollRect.verticalNormalizedPosition = Mathf.Clamp01((targetCenter.y - contentRect.yMin - viewSize.y / 2) / (contentRect.height - viewSize.y));
			}
		}

		public static void ScrollToCenter(this ScrollRect scrollRect, GameObject target)
		{
			// The target must carry a RectTransform.
			scrollRect.ScrollToCenter(target.GetComponent<RectTransform>());
		}
	}
}
