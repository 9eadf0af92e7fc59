/*
 * Runs a shop: it restocks the item spots once per game day and lets the player view and buy what
 * they hold. Start waits for the location to load, then restocks every spot that is not excluded
 * when the day stored under restockDaySetting differs from today; otherwise it shows the saved
 * items, and then it sets loaded. InteractWith opens a close-up of one spot and keeps it in
 * viewing. PurchaseItem and CancelView both end that view, returning the camera and HUD and
 * stopping the player's interaction.
 */
using System.Collections;
using System.Globalization;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UI.Analytics;
using TMPro;
using UnityEngine;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Shopping
{
    public class ShopController : MonoBehaviour
    {
        [HideInInspector]
        public bool loaded;
        [HideInInspector]
        public Avatar avatar;
        public bool registerItemsInCatalog = true;

        [SerializeField]
        private WorldTime worldTime;
        [SerializeField]
        private string restockDaySetting = "shop_restock_day";
        [SerializeField]
        private float viewCameraDistance = 2;
        [SerializeField]
        private float viewTransitionTime = 0.5f;

        [Header("UI")]
        [SerializeField]
        private GameObject viewUI;
        [SerializeField]
        private TextMeshProUGUI itemNameText;
        [SerializeField]
        private TextMeshProUGUI itemPriceText;
        [SerializeField]
        private GameObject purchaseChoice;

        private ShopItemLocation viewing;

        private IEnumerator Start()
        {
            viewUI.SetActive(false);
            purchaseChoice.SetActive(false);

            GameLocation location = FindObjectOfType<GameLocation>();
            // Without a GameLocation in the scene the wait is skipped.
            while (location && !location.loaded)
                yield return null;

            string today = worldTime.GetPlaytimeGameDays().ToString(CultureInfo.InvariantCulture);
            // Example: stored "4" and today 5 restocks and stores "5"; another load on day 5 shows
            // the saved items instead.
            bool restock = Globals.instanceSettings.Get(restockDaySetting) != today;
            foreach (ShopItemLocation itemLocation in FindObjectsOfType<ShopItemLocation>())
            {
                // Excluded spots are neither restocked nor shown here.
                if (itemLocation.excludeFromShopRestock)
                    continue;
                if (restock)
                    itemLocation.Restock();
                else
                    itemLocation.ShowSavedItem();
            }
            if (restock)
                Globals.instanceSettings.Set(restockDaySetting, today);

            // Set only after every spot is handled, so readers of loaded see a finished shop.
            loaded = true;
        }

        public void UnlockLocations()
        {
            foreach (ShopItemLocation itemLocation in FindObjectsOfType<ShopItemLocation>())
            {
                BoxCollider box = itemLocation.GetComponent<BoxCollider>();
                if (box)
                    box.enabled = true;
            }
        }

        public void InteractWith(ShopItemLocation location)
        {
            // The view always belongs to the first player, whose avatar the other methods reuse.
            avatar = Avatar.player0;
            // An empty spot ends the interaction without opening the view.
            if (!location.item)
            {
                avatar.StopAllInteraction();
                return;
            }

            viewing = location;
            avatar.hud.SetActive(false, true);
            FindObjectOfType<GameCameraBase>().FocusOn(location.item.transform.position, viewCameraDistance, viewTransitionTime);

            itemNameText.text = Loc.Translate(location.item);
            itemPriceText.text = location.item.GetComponent<ItemBase>().price.ToString(CultureInfo.InvariantCulture);
            purchaseChoice.SetActive(false);
            viewUI.SetActive(true);
        }

        public void ShowPurchaseChoice()
        {
            // The purchase choice only appears while a spot is being viewed.
            if (viewing)
                purchaseChoice.SetActive(true);
        }

        public void PurchaseItem()
        {
            if (!viewing || !viewing.item)
                return;

            ItemBase itemBase = viewing.item.GetComponent<ItemBase>();
            // Not enough cash shows a message and leaves the inventory and cash unchanged.
            if (avatar.inventory.GetCash() < itemBase.price)
            {
                avatar.hud.ShowMessage(Loc.Translate("insufficient_funds"));
                return;
            }

            // The object found by the item's guid, not the displayed one, is what goes into the
            // inventory and the analytics event.
            GameObject prefab = ContentManager.manager.Search(itemBase.guid);
            // The item is added before cash is taken, so nothing is charged when Add fails.
            if (!avatar.inventory.Add(prefab, 1, false))
                return;

            avatar.inventory.TakeCash(itemBase.price);
            // The purchase setting is written only when it names a setting.
            if (!string.IsNullOrEmpty(itemBase.setOnPurchase.settingName))
                Globals.instanceSettings.Set(itemBase.setOnPurchase);
            WSAnalytics.ItemPurchased(prefab);

            // Purchased runs before CancelView, because CancelView clears viewing.
            viewing.Purchased();
            CancelView(false);
        }

        public void CancelView(bool instant)
        {
            viewUI.SetActive(false);
            purchaseChoice.SetActive(false);
            // With nothing being viewed only the UI is hidden; the camera, HUD and interaction
            // stay as they are.
            if (!viewing)
                return;

            viewing = null;
            // An instant return uses zero transition time.
            FindObjectOfType<GameCameraBase>().ReturnCamera(instant ? 0f : viewTransitionTime);
            avatar.hud.SetActive(true, true);
            avatar.StopAllInteraction();
        }
    }
}
