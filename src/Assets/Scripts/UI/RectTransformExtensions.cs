/*
 * Tests how much of a RectTransform falls inside a viewport rectangle by checking its four corners
 * as seen through the given camera.
 */
using UnityEngine;

namespace Dallalor.UICore
{
    public static class RectTransformExtensions
    {
        static int CountCornersVisibleFrom(this RectTransform rectTransform, Camera camera, RectTransform viewPort)
        {                   
            Vector3[] objectCorners = new Vector3[4];
            rectTransform.GetWorldCorners(objectCorners);
            int visibleCorners = 0;
            for (var i = 0; i < objectCorners.Length; i++) // For each corner in rectTransform
            {
                // Each world corner is projected to the screen and back onto the viewport's plane,
                // then tested against the viewport rect in the viewport's local space.
                Vector3 tempScreenSpaceCorner = camera.WorldToScreenPoint(objectCorners[i]); // Transform world space position of corner to screen space

                Vector3 fromWorldPointTranslated;
                RectTransformUtility.ScreenPointToWorldPointInRectangle(viewPort, tempScreenSpaceCorner, camera, out fromWorldPointTranslated);
                
              
                if (viewPort.rect.Contains(viewPort.InverseTransformPoint(fromWorldPointTranslated)))
                {
                    visibleCorners++;
                }
            }
            return visibleCorners;
        }

        public static bool IsFullyVisibleFrom(this RectTransform rectTransform, Camera camera, RectTransform viewPort)
        {
            return CountCornersVisibleFrom(rectTransform, camera, viewPort) == 4; // True if all 4 corners are visible
        }

        /// <summary>
        /// Only corners are tested, so a rect larger than the viewport that covers it with no
        /// corner inside counts as not visible.
        /// </summary>
        public static bool IsVisibleFrom(this RectTransform rectTransform, Camera camera, RectTransform viewPort)
        {
            return CountCornersVisibleFrom(rectTransform, camera, viewPort) > 0; // True if any corners are visible
        }
    }
}
