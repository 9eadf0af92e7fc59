/*
 * Shows a worn item in the inventory and removes it when clicked. Init sets the icon, hides both
 * attachment icons and works out the item's body location, either from its PlayerWearable or from
 * a Pattern's wearable mesh. Clicking either takes that clothing off the avatar, or unequips the
 * item when this slot's itemData is the equipped item.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using FMODUnity;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Player;

namespace Dallalor.Backpack
{
    /// <summary>
    /// UI element for equipped clothing, used for unequiping it and showing inventory info
    /// </summary>
    public class UI_ItemEquipped : UI_ItemInventory
    {
        /// <summary>
        /// The body location passed to customization.RemoveItem on click.
        /// </summary>
        PlayerWearable.Location wearableLocation;

        public void Init(GameObject clothing, InventoryBrowser browser)
        {
            this.browser = browser;
            attachment0Icon.gameObject.SetActive(false);
            attachment1Icon.gameObject.SetActive(false);

            itemInfo = clothing.GetComponent<ItemBase>();

            itemIcon.texture = ContentManager.manager.GetThumbnail(clothing);

            PlayerWearable wearable = null;
            GameObject searched = ContentManager.manager.Search(itemInfo.guid);


            if (searched)
            {
                wearable = searched.GetComponent<PlayerWearable>();

            }

            // Items with no PlayerWearable fall back to the Pattern's wearable mesh for their
            // location.
            if (wearable)
            {
                wearableLocation = wearable.location;
            }
            else
            {
                Pattern pattern = searched.GetComponent<Pattern>();
                
                if (pattern && pattern.wearableMesh)
                {
                    wearableLocation = pattern.wearableMesh.GetComponent<PlayerWearable>().location;
                }
            }
        }

        /// <summary>
        /// After the click sound and a frame wait, the clothing is removed at wearableLocation and
        /// the inventory closes, unless itemData is the equipped item. In that case it is
        /// unequipped and the inventory reopens.
        /// </summary>
        protected override IEnumerator DelayClicked()
        {
            // Play SFX
            RuntimeManager.PlayOneShot(SFX_click, this.transform.position);

            yield return new WaitForEndOfFrame();

            if (browser.inventory.equipped != itemData)
            {
                browser.avatar.customization.RemoveItem(wearableLocation, true);
                browser.CloseInventory(false);
                yield break;
            }

            browser.avatar.UnEquip(true);
            browser.OpenInventory();
        }
    }
}
