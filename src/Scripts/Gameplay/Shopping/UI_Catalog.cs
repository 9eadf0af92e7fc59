/*
 * Runs the in-world catalog UI. On the first open, LoadOfflineItems fills one button per saved
 * catalog guid, and the ready flag holds back selection until that finishes. Each confirm takes
 * the price from the player's cash at once and adds the guid to orderedItems. Closing with
 * CancelPressed sends all of that session's orders as attachments of one mail letter.
 * UI_CatalogItem buttons call back into NewSelection on hover and Selected on click.
 */
using LootLocker;
using LootLocker.Requests;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System.Linq;
using FMODUnity;
using Dallalor.Character;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.Online;
using Dallalor.Player;
using Dallalor.UICore;
using Avatar = Dallalor.Player.Avatar;

namespace Dallalor.Shopping
{
    public class UI_Catalog : MonoBehaviour
    {
        [SerializeField]
        private MailInbox _mailInbox;
        [SerializeField]
        private bool onlineCatalog;
        [SerializeField]
        private SettingsList offlineCatalogItems;
        [SerializeField]
        private string noHomeDialogPoint = "catalog_no_home";
        [SerializeField]
        private bool dialogIfNoHome;
        [SerializeField]
        private VillagerData shopkeeperData;

        [SerializeField]
        private GameObject ui;
        private List<UI_CatalogItem> itemButtons;
        [SerializeField]
        private GameObject itemUIPrefab;
        [SerializeField]
        private Transform uiContainer;
        [SerializeField]
        private ScrollRect _scrollRect;
        [SerializeField]
        private GameObject loadingPanel;
        [SerializeField]
        private TMPro.TextMeshProUGUI hoverPriceText;
        [SerializeField]
        private RawImage hoverItemImage;
        [SerializeField]
        private TMPro.TextMeshProUGUI backpackCashAmount;
        [SerializeField]
        private UI_CashNotification _cashNotification;

        /// <summary>
        /// Guids bought during the current opening. InteractStart resets it to null, and a guid
        /// bought twice appears twice.
        /// </summary>
        private List<string> orderedItems;
        /// <summary>
        /// Price and guid of the most recently hovered button; ConfirmPressed charges for these
        /// values.
        /// </summary>
        private int itemPrice;
        private string selectedItem;
        private bool ready = false;
        Coroutine confirmRoutine;
        [SerializeField]
        private GameObject confirmPopup;

        [SerializeField]
        private int numberActiveButtons = 100;

        /// <summary>
        /// Set once the offline buttons are built, so later openings skip reloading them.
        /// </summary>
        private bool itemFillingComplete = false;
        [SerializeField][EventRef]
        string purchaseAudioEvent;

        // Use this for initialization
        void Start()
        {
            ui.SetActive(false);
            confirmPopup.SetActive(false);
            itemButtons = new List<UI_CatalogItem>();
        }

        /// <summary>
        /// Waits until the catalog settings are loaded, and until the shop controller is loaded if
        /// one exists. It then builds at most numberActiveButtons buttons from the catalog keys in
        /// order. With 150 keys and the default of 100, only the first 100 keys are tried. Keys
        /// that ContentManager cannot find are skipped without a button.
        /// </summary>
        private IEnumerator LoadOfflineItems()
        {
            while (!offlineCatalogItems.loaded) yield return null;
            var shopController = FindObjectOfType<ShopController>();
            if (shopController)
            {
                while (!shopController.loaded) yield return null;
            }

            for (int i = 0; i < numberActiveButtons; i++)
            {
                if (i >= offlineCatalogItems.settingsCount) break;

                var foundItem = ContentManager.manager.Search(offlineCatalogItems.Keys[i]);
                if (foundItem)
                {
                    var newItem = Instantiate(itemUIPrefab, uiContainer).GetComponent<UI_CatalogItem>();
                    newItem.Init(this, foundItem.GetComponent<ItemBase>());
                    itemButtons.Add(newItem);
                    // One button is created per frame, spreading the instantiation work over
                    // several frames.
                    yield return null;
                }
            }
            ready = true;
            itemFillingComplete = true;
        }

        public void InteractStart()
        {
            // A player without a home is handed to the shopkeeper's forced dialog instead of
            // seeing the catalog. The villager is found by the GameObject named after
            // shopkeeperData.name.
            if (Globals.instanceSettings.Get("catalog_unlocked") == "homeless" && dialogIfNoHome)
            {
                GameObject townHall = GameObject.Find(shopkeeperData.name);
                Avatar.player0.StopInteraction(gameObject, true);
                townHall.GetComponent<Villager>().StartForcedDialog(Avatar.player0, noHomeDialogPoint);
                return;
            }

            if (!onlineCatalog && !itemFillingComplete)
            {
                StartCoroutine(LoadOfflineItems());
            }

            // The loading panel stays up until WaitForReady sees ready, which hides it.
            if (!itemFillingComplete)
            {
                loadingPanel.SetActive(true);
            }

            Avatar.player0.hud.SetActive(false, true);
            ui.SetActive(true);

            orderedItems = null;
            confirmPopup.SetActive(false);
            StartCoroutine(WaitForReady());
        }

        /// <summary>
        /// After loading, focuses the first button for navigation, snaps the game cursor to it and
        /// scrolls the list to the top. A normalized y value of 1 is the top.
        /// </summary>
        IEnumerator WaitForReady()
        {
            while (!ready) yield return null;
            loadingPanel.SetActive(false);
            GetComponent<AppearAnimation>().Show();
            var evsys = FindObjectOfType<EventSystem>();
            if (itemButtons.Count > 0)
            {
                evsys.SetSelectedGameObject(itemButtons[0].gameObject);
                evsys.sendNavigationEvents = true;
                Globals.gameCursor.visible = true;
                Globals.gameCursor.SnapCursorTo(itemButtons[0].gameObject);
                _scrollRect.normalizedPosition = new Vector2(0, 1);
            }
        }

        private void OnGUI()
        {
            if (backpackCashAmount)
            {
                backpackCashAmount.text = Avatar.player0.inventory.GetCash().ToString();
            }
        }

        /// <summary>
        /// The guid argument is not read. The purchase uses the price and guid stored by the last
        /// NewSelection, which the button's hover supplies.
        /// </summary>
        public void Selected(string guid)
        {
            if (!ready) return;
                
            ConfirmPressed();
        }

        public void Selected(LootLockerCommonAsset asset, WUserCreationBase userCreation)
        {
            if (!ready) return;
        }

        /// <summary>
        /// Updates the hover preview and stored price, and hides any purchase popup still showing
        /// from the previous selection.
        /// </summary>
        public void NewSelection(UI_CatalogItem selection)
        {
            if (!ready) return;

            if (selection.itemInfo)
            {
                itemPrice = selection.itemInfo.price;
                selectedItem = selection.itemInfo.guid;

                hoverItemImage.texture = selection.imageThumb;
                hoverPriceText.text = Loc.GetSpriteCodeFor("currency_normal") + " " + selection.itemInfo.price;
            }

            if (confirmRoutine != null)
            {
                confirmPopup.SetActive(false);
                StopCoroutine(confirmRoutine);
            }

            if (Globals.gamePadMode)
            {
                _scrollRect.ScrollToCenter(selection.gameObject);
            }
        }

        public void ConfirmPressed()
        {
            // When cash is short, nothing is recorded or charged.
            if (Avatar.player0.inventory.GetCash() < itemPrice)
                return;

            if (orderedItems == null)
            {
                orderedItems = new List<string>();
            }
            orderedItems.Add(selectedItem);

            if (confirmRoutine != null)
            {
                confirmPopup.SetActive(false);
                StopCoroutine(confirmRoutine);
            }

            // Subtract the cost from the player's wallet
            Avatar.player0.inventory.TakeCash(itemPrice);
            if (!string.IsNullOrEmpty(purchaseAudioEvent))
            {
                // Play a sound at the avatar location
                Globals.audioManager.PlaySound(purchaseAudioEvent, Avatar.player0.transform.position);
            }

            // The popup coroutine is started on the level manager rather than on this component.
            confirmRoutine = Globals.levelManager.StartCoroutine(ShowPurchasedPopup());

            _cashNotification.Show(-itemPrice);
        }

        /// <summary>
        /// Shows the purchase confirmation for one second.
        /// </summary>
        private IEnumerator ShowPurchasedPopup()
        {
            confirmPopup.SetActive(true);
            confirmRoutine = null;
            yield return new WaitForSeconds(1f);
            confirmPopup.SetActive(false);
        }

        public void CancelPressed()
        {
            if (!ready) return;

            // Send a letter for any items that were bought
            if (orderedItems != null && orderedItems.Count != 0)
            {
                // One letter covers the whole session: its attachments are the ordered guids, and
                // it gets a fresh random id.
                LetterBase testInvoice = new LetterBase();

                testInvoice.sender = Loc.Translate("dallalor_delivery_company");
                testInvoice.contents = Loc.Translate("offline_catalog_order");
                testInvoice.attachments = orderedItems.ToArray();
                testInvoice.id = System.Guid.NewGuid().ToString();

                _mailInbox.AddLetter(testInvoice);
            }

            // Control, HUD and cursor are restored whether or not anything was bought.
            Avatar.player0.StopAllInteraction();
            Avatar.player0.hud.SetActive(true, true);
            ui.SetActive(false);
            Globals.gameCursor.visible = false;
        }
    }
}
