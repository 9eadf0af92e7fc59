/*
 * Sizes the maker podium and builds the size guides from a blueprint's size-limit rule, and
 * toggles those guides and the avatar guide. SetScaleFromBlueprint scales the podium, fills a 2D
 * canvas guide with one-metre markers, lays a grid of 3D cells one unit apart and places the
 * forward arrow past the front edge. ClearSizeGuide destroys what it created. SetGuidesVisible
 * hides or shows the 3D grid and arrow together and records the state in guidesVisible.
 */
using Dallalor.Core;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using System.Linq;

namespace Dallalor.Maker
{
	public class MakerLocationPrefab : MonoBehaviour
	{
		public Transform podium;
		public Color backgroundColor;
		[FormerlySerializedAs("light")] public GameObject makerLight;

		/// <summary>
		/// The podium's horizontal scale is the largest size limit divided by this value.
		/// </summary>
		[SerializeField] private float maxScale = 6f;
        [SerializeField] private GameObject sizeGuidePrefab;

        [SerializeField] private Transform sizeGuideContainer;
        [SerializeField] private Transform sizeGuideContainer3D;
        [SerializeField] private GameObject sizeGuidePrefab3D;
        [SerializeField] private Transform forwardArrow;
        [SerializeField] private GameObject avatarGuide;

        private GameObject sizeGuide;

		public bool guidesVisible = false;

		public void SetScaleFromBlueprint(MakerBlueprint blueprint)
		{
            // Only the first rule whose exact type is BlueprintRuleSize in SizeLimit mode is used.
            // A blueprint without one leaves the podium and guides untouched.
            var sizeRules =  blueprint.rules.Where(b => b != null && b.GetType() == typeof(BlueprintRuleSize) &&
            ((BlueprintRuleSize)b).mode == BlueprintRuleSize.Mode.SizeLimit).ToList();

            if (sizeRules.Count == 0) return;
            var sizeRule = sizeRules[0] as BlueprintRuleSize;
			// Example: scaleLimits (2, 3, 4) gives size 4 and podium scale (0.667, 1, 0.667).
			float size = Mathf.Max(sizeRule.scaleLimits.x, sizeRule.scaleLimits.z);
			podium.localScale = new Vector3(size / maxScale, 1, size / maxScale);

            sizeGuide = Instantiate(sizeGuidePrefab, sizeGuideContainer);
            Canvas scGuide = sizeGuide.GetComponentInChildren<Canvas>();
            Transform onemarker = scGuide.transform.Find("Marker1m");
            RectTransform rt = scGuide.GetComponent<RectTransform>();
            // The canvas is sized in scene units to the x by z footprint, for example 2 by 4.
            rt.sizeDelta = new Vector2(sizeRule.scaleLimits.x, sizeRule.scaleLimits.z);

            // One marker copy is made per square unit of footprint, so 2 by 4 gives 8. The
            // template is then hidden so it isn't counted twice.
            for (int i = 0; i < Mathf.RoundToInt(sizeRule.scaleLimits.x * sizeRule.scaleLimits.z); i++)
            {
                Transform marker = Instantiate(onemarker, scGuide.transform);
            }
            onemarker.gameObject.SetActive(false);

            for (int h = 0; h < sizeRule.scaleLimits.y; h++)
            {
                for (int i = 0; i < sizeRule.scaleLimits.x; i++)
                {
                    for (int j = 0; j < sizeRule.scaleLimits.z; j++)
                    {
                        // Cells are offset by (-i, h, -j) from the container's current position,
                        // one unit apart. With (2, 3, 4) that makes 24 cells. World positions are
                        // kept when parenting so that the container move below carries them along.
                        GameObject gointant = Instantiate(sizeGuidePrefab3D, sizeGuideContainer3D.transform.position + new Vector3(-i, h, -j), Quaternion.identity);
                        gointant.transform.SetParent(sizeGuideContainer3D, true);
                    }
                }
            }
            // This shifts the whole grid by half the footprint, for example (1, 0, 2), relative to
            // this object.
            sizeGuideContainer3D.transform.position = transform.position + new Vector3(0.5f * sizeRule.scaleLimits.x, 0, 0.5f * sizeRule.scaleLimits.z);

            // The arrow sits half a unit above the floor and half a unit beyond the z extent, for
            // example at z 2.5 for a depth of 4.
            forwardArrow.position = transform.position + new Vector3(0, 0.5f, 0.5f * sizeRule.scaleLimits.z + 0.5f);
        }

        /// <summary>
        /// The 2D guide instance is a child of sizeGuideContainer, so it is removed here too.
        /// Destroy is deferred, so the children remain until the end of the frame.
        /// </summary>
        public void ClearSizeGuide()
		{
            foreach (Transform child in sizeGuideContainer)
            {
                Destroy(child.gameObject);
            }

            foreach (Transform child in sizeGuideContainer3D)
            {
                Destroy(child.gameObject);
            }
        }

        /// <summary>
        /// The 2D canvas guide isn't affected here.
        /// </summary>
        public void SetGuidesVisible(bool visible)
        {
			sizeGuideContainer3D.gameObject.SetActive(visible);
            forwardArrow.gameObject.SetActive(visible);
            guidesVisible = visible;
        }

        public void SetAvatarGuideVisible(bool visible)
        {
            avatarGuide.SetActive(visible);
        }
    }
}
