/*
 * Drives one entry in a crafting or shop list: its icon, translated name, theme-tinted border,
 * hover highlight and a short zoom animation. Crafting entries are set up through Init, which
 * stores the owning CraftablesList used by Craft, Hover and Select. Shop entries use
 * InitAsShopItem, which stores no list, so Hover checks for that reference before using it. Hover
 * and HoverExit share zoomRoutine so that only one zoom runs at a time.
 */
using System.Collections;
using System.Collections.Generic;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Dallalor.Crafting
{
    public class CraftableListItem : MonoBehaviour
    {
        [SerializeField] private GameObject resultImage;
        [SerializeField] private TextMeshProUGUI itemName;

        private CraftablesList _craftablesListUi;
        private ItemBase item;

        private bool allowCraft = true;

        [SerializeField] private GameObject canCraftIcon;

        // Zoom
        [SerializeField] private AnimationCurve zoomCurve;
        [SerializeField] private GameObject zoomObject;
        private Coroutine zoomRoutine;

        [SerializeField] private List<GameObject> hoverHighlighObjects;
        [SerializeField] private Image highlightImage;
        [SerializeField] private List<Image> borderImages;

        private RectTransform myRect;
        
        /// <summary>
        /// Caches the list, item and craft permission for later calls. The can-craft icon reflects
        /// the list's answer only at this moment and is not refreshed afterwards.
        /// </summary>
        public void Init(ItemBase item, CraftablesList craftablesListUi, bool allowCraft)
        {
            myRect = GetComponent<RectTransform>();
            _craftablesListUi = craftablesListUi;
            this.item = item;
            this.allowCraft = allowCraft;
            
            canCraftIcon.SetActive(craftablesListUi.CanCraft(item));

            resultImage.GetComponent<UI_ItemSimple>().Init(item.gameObject);

            GameObject searchItem = craftablesListUi.contentManager.Search(item.guid);
            itemName.text = Loc.Translate(searchItem);
            
            // Brightens the theme color by raising HSV value 40 percent, capped at 1. For example,
            // V 0.5 becomes 0.7, and V 0.8 becomes 1.12, which clamps to 1. Border images take the
            // full color, while the highlight keeps its own alpha.
            if (item.themeColor != null)
            {
                Color.RGBToHSV(item.themeColor.color, out var H, out var S, out var V);
                V = Mathf.Min(1, V * 1.4f);

                var color = Color.HSVToRGB(H, S, V);
                
                foreach (var image in borderImages)
                {
                    image.color = color;
                }

                highlightImage.color = new Color(color.r, color.g, color.b, highlightImage.color.a);
            }

            // Highlights start hidden and only appear on Hover.
            foreach (var obj in hoverHighlighObjects)
            {
                obj.SetActive(false);
            }
        }

        /// <summary>
        /// Shop variant: it takes the item from the given object, always hides the craft icon and
        /// sets no list or translated name.
        /// </summary>
        public void InitAsShopItem(GameObject correspondingObject)
        {
            item = correspondingObject.GetComponent<ItemBase>();
            myRect = GetComponent<RectTransform>();
            
            canCraftIcon.SetActive(false);

            resultImage.GetComponent<UI_ItemSimple>().Init(item.gameObject);
            
            if (item.themeColor != null)
            {
                Color.RGBToHSV(item.themeColor.color, out var H, out var S, out var V);
                V = Mathf.Min(1, V * 1.4f);

                var color = Color.HSVToRGB(H, S, V);
                
                foreach (var image in borderImages)
                {
                    image.color = color;
                }
                
                highlightImage.color = new Color(color.r, color.g, color.b, highlightImage.color.a);
            }

            foreach (var obj in hoverHighlighObjects)
            {
                obj.SetActive(false);
            }
        }

        /// <summary>
        /// Both the stored permission and a fresh CanCraft check must pass, because resources may
        /// have changed since Init.
        /// </summary>
        public void Craft()
        {
            if (!allowCraft)
                return;
            
            if (!_craftablesListUi.CanCraft(item))
                return;
            
            _craftablesListUi.Craft(item, gameObject);
        }

        public void Hover()
        {
            if (_craftablesListUi)
            {
                _craftablesListUi.ShowCraftableInfo(item.gameObject);
            }

            // Stops any running zoom first, so two coroutines never write the scale at once.
            if (zoomRoutine != null)
                StopCoroutine(zoomRoutine);
            
            zoomRoutine = StartCoroutine(Zoom());
            
            foreach (var obj in hoverHighlighObjects)
            {
                obj.SetActive(true);
            }
        }

        public void HoverExit()
        {
            if(zoomRoutine != null)
                StopCoroutine(zoomRoutine);
            
            // Snaps the scale back to 1 immediately instead of animating out.
            zoomObject.transform.localScale = new Vector3(1,1,1);
        
            foreach (var obj in hoverHighlighObjects)
            {
                obj.SetActive(false);
            }
        }

        /// <summary>
        /// Progress grows at four times real time, so the zoom lasts about a quarter second. At 60
        /// frames per second that is roughly 0.067 per frame, or about 15 frames.
        /// </summary>
        IEnumerator Zoom()
        {
            float animP = 0;
            var wait = new WaitForEndOfFrame();

            do
            {
                animP += Time.deltaTime*4;
                float val = zoomCurve.Evaluate(animP);

                zoomObject.transform.localScale = new Vector3(val, val, val);

                yield return wait;
            } while (animP < 1);

            // The last step can overshoot 1, so the scale is set exactly to the curve's end value.
            // Clearing zoomRoutine marks that no zoom is running.
            zoomObject.transform.localScale = new Vector3(zoomCurve.Evaluate(1), zoomCurve.Evaluate(1), zoomCurve.Evaluate(1));
            
            zoomRoutine = null;
        }

        /// <summary>
        /// Used for keyboard or pad selection: it applies the hover effects, then scrolls the list
        /// so this entry sits in the center.
        /// </summary>
        public void Select()
        {
            Hover();
            
            UIExtensions.ScrollToCenter(_craftablesListUi.scrollView, myRect);
        }
    }
}
