/*
 * Shows one item row with an icon, a translated name and an amount, plus a tooltip on hover. The
 * first Init compares the carried count with the required count and colours the text when short.
 * The second Init only shows an amount and finds a ContentManager itself if none is passed.
 * HoverEnter finds a Tooltip on first use and caches it.
 */
using UnityEngine;
using TMPro;
using Dallalor.Core;
using Dallalor.UICore;

namespace Dallalor.UI
{
    public class UI_CraftingStat : MonoBehaviour
    {
        public TextMeshProUGUI amountText;
        public TextMeshProUGUI nameText;

        public UnityEngine.UI.RawImage itemIcon;

        [SerializeField] private Color insufficientColor;

        /// <summary>
        /// Kept so that hovering can translate the item's name.
        /// </summary>
        private GameObject item;

        private Tooltip tooltip;

        /// <summary>
        /// For when we want to draw some amount in red when we don't have it.
        /// </summary>
        public void Init(GameObject item, int amount, int amountCarried, ContentManager contentManager, bool colourOnly)
        {
            this.item = item;

            if(nameText)
            {
                nameText.text = Loc.Translate(item);
            }
            
            // Normally "carried / required", so 2 carried of 5 shows "2 / 5"; with colourOnly,
            // only the required amount appears.
            if (!colourOnly)
            {
                amountText.text = amountCarried.ToString() + " / " + amount.ToString();
            }
            else
            {
                amountText.text = amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            
            itemIcon.texture = contentManager.GetThumbnail(item);

            // With 2 of 5 carried, both texts turn the insufficient colour; equal or higher counts
            // leave the existing colours.
            if(amountCarried < amount)
            {
                amountText.color = insufficientColor;
                if (nameText)
                {
                    nameText.color = insufficientColor;
                }
            }
        }

        public void Init(GameObject item, int amount, ContentManager contentManager)
        {
            this.item = item;

            if (nameText)
            {
                nameText.text = Loc.Translate(item);
            }

            amountText.text = amount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Falls back to a scene search when the caller passes no manager.
            if(!contentManager)
            {
                contentManager = FindObjectOfType<ContentManager>();
            }
            itemIcon.texture = contentManager.GetThumbnail(item);
        }


        public void HoverEnter()
        {
            // Found once and cached for later hovers.
            if(!tooltip)
            {
                tooltip = FindObjectOfType<Tooltip>();
            }
            // Send the name up to the tooltip system
            tooltip.Show(Loc.Translate(item), gameObject);
        }

        public void HoverExit()
        {
            if (!tooltip)
            {
                // Until a HoverEnter has found a tooltip, there is nothing to hide.
                return;
            }

            tooltip.Hide(gameObject);
        }
    }
}
