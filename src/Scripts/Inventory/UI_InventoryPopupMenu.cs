/*
 * Builds a context menu of buttons beside an inventory slot and then carries out the chosen action
 * on that slot's item. ShowPopup records the item, slot object and slot index, places the panel at
 * a corner of the slot, and picks actions from the serialized item and bait lists plus cases for
 * equipped items and rods. It then spawns one button per kept action, chains their up/down
 * navigation, focuses the first button and sizes the panel to fit. The action methods change the
 * inventory through the InventoryBrowser and close the menu, mostly through PostDestroyRefresh.
 * ShowPopup has to run before any action, because every action reads the selectedItem it stores.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Dallalor.Core;
using Dallalor.Core.DataObjects;
using Dallalor.UICore;
using Dallalor.Fishing;

namespace Dallalor.Backpack
{
    /// <summary>
    /// Popup menu used in inventory, with contents depending on context
    /// </summary>
    public class UI_InventoryPopupMenu : MonoBehaviour
    {
        /// <summary>
        /// One menu entry: a localisation key for its label, the event its button fires, and
        /// whether the entry is hidden for items the browser does not report as disposable. It is
        /// serializable so the action lists can be filled in the inspector.
        /// </summary>
        [System.Serializable]
        public class PopupMenuAction
        {
            public string locID;
            public UnityEngine.Events.UnityEvent clickedEvent;
            public bool requiresDisposableItem;

            public PopupMenuAction()
            {
            }

            /// <summary>
            /// Used for entries built at runtime, such as "unequip" and "remove_bait". It wraps one
            /// callback in a new UnityEvent, and requiresDisposableItem keeps its default of false,
            /// so these entries always pass the disposable filter.
            /// </summary>
            public PopupMenuAction(string locID, UnityEngine.Events.UnityAction action)
            {
                this.locID = locID;
                this.clickedEvent = new UnityEngine.Events.UnityEvent();
                this.clickedEvent.AddListener(action);
            }

            /// <summary>
            /// The UnityEvent is a reference type, so the copy shares the same event object.
            /// Listeners added through either copy fire for both.
            /// </summary>
            public PopupMenuAction(PopupMenuAction copyFrom)
            {
                this.locID = copyFrom.locID;
                this.clickedEvent = copyFrom.clickedEvent;
            }
        }

        [SerializeField]
        InventoryBrowser inventoryBrowser;

        /// <summary>
        /// Not serialized. ShowPopup looks it up in the scene on first use.
        /// </summary>
        ContentManager contentManager;
        [SerializeField]
        Canvas canvas;
        [SerializeField]
        RectTransform popupPanel;
        [SerializeField]
        Transform popupButtonAnchor;
        [SerializeField]
        GameObject popupButtonPrefab;

        /// <summary>
        /// Buttons spawned by the latest ShowPopup, in menu order. Each call destroys and rebuilds
        /// them, and ShowPopup reads their count to size the panel.
        /// </summary>
        List<GameObject> popupButtons = new List<GameObject>();

        /// <summary>
        /// Base entries for any item that is not equipped. ShowPopup copies this list before
        /// changing it, so the serialized list stays untouched.
        /// </summary>
        [SerializeField]
        List<PopupMenuAction> itemMenuActions;
        /// <summary>
        /// Appended only when the selected item is bait and the equipped item is a rod.
        /// </summary>
        [SerializeField]
        List<PopupMenuAction> baitMenuActions;

        /// <summary>
        /// The inventory entry that every action method works on. ShowPopup sets it.
        /// </summary>
        InventoryItem selectedItem;
        GameObject prefabObject;

        /// <summary>
        /// The slot that ReturnControl gives focus back to.
        /// </summary>
        GameObject selectedUI;

        /// <summary>
        /// The slot index that PostDestroyRefresh reselects after the inventory reopens.
        /// </summary>
        int selectedIndex;

        /// <summary>
        /// Extra height added on top of the combined button heights.
        /// </summary>
        [SerializeField]
        float panelPadding;

        public void ShowPopup(UI_ItemInventory selected, int selectionIndex)
        {
            if (!contentManager)
                contentManager = GameObject.FindObjectOfType<ContentManager>();

            // Clear current buttons
            foreach (GameObject o in popupButtons)
            {
                // Destroy takes effect at the end of the frame, so the old buttons stay around
                // this frame while the list is cleared below.
                GameObject.Destroy(o);
            }

            selectedIndex = selectionIndex;

            popupButtons.Clear();

            RectTransform selectedRectTransform = selected.GetComponent<RectTransform>();
            Vector2 newPosition;
            // The panel's anchor is the screen point at index 2 of the slot's screen points,
            // converted into the canvas's local space.
            var anchor = Globals.GetRectTransformScreenPoints(selectedRectTransform);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas.GetComponent<RectTransform>(), new Vector2(anchor[2].x, anchor[2].y),null, out newPosition);
            popupPanel.anchoredPosition = newPosition;

            // Determine the options available for the selected item
            List<PopupMenuAction> options = new List<PopupMenuAction>(this.itemMenuActions);
            // Later steps and all the action methods read this.
            selectedItem = selected.itemData;

            // Add options relative to bait if bait or rod
            prefabObject = contentManager.Search(selectedItem.id);
            // Bait entries need both conditions. A bait item is offered bait actions only while a
            // rod is equipped. If nothing is equipped, the null check stops the search on the
            // equipped id.
            if(prefabObject.GetComponent<FishingBait>() && inventoryBrowser.inventory.equipped != null && contentManager.Search(inventoryBrowser.inventory.equipped.id).GetComponent<FishingRod>())
            {
                options.AddRange(baitMenuActions);
            }

            // If selected item is equipped, hide actions that could result in a game break
            if (selectedItem == inventoryBrowser.inventory.equipped)
            {
                // For the equipped item, this replaces every earlier entry, bait entries included,
                // with a single "unequip". The rod check below still runs, so an equipped rod that
                // holds bait shows both "unequip" and "remove_bait".
                options = new List<PopupMenuAction>();
                options.Add(new PopupMenuAction("unequip", UnEquipItem));
            }

            // Check if rod has bait added, show remove option if has
            if (prefabObject.GetComponent<FishingRod>())
            {
                if(selectedItem.itemData != null)
                {
                    InventoryItemDataFishingRod data = selectedItem.itemData as InventoryItemDataFishingRod;

                    // RemoveBait writes this same empty value back into attachedBait, which is why
                    // a rod with bait removed no longer shows this entry.
                    if (data != null && data.attachedBait != "")
                    {
                        options.Add(new PopupMenuAction("remove_bait", RemoveBait));
                    }
                }
                
            }

            // Instantiate popup buttons and pass along their event
            foreach (PopupMenuAction action in options)
            {
                // Entries flagged as requiring a disposable item are skipped when the browser says
                // the slot's item is not disposable.
                if (action.requiresDisposableItem && !inventoryBrowser.ItemDisposable(selected.itemInfo))
                {
                    continue;
                }

                UI_Button newButton = GameObject.Instantiate(popupButtonPrefab, popupButtonAnchor).GetComponent<UI_Button>();
                newButton.SetText(Loc.Translate(action.locID));
                // The button is given the action's own event, so a click fires the listeners set
                // up in the inspector or in the constructor.
                newButton.GetComponent<UI_ButtonPopupMenu>().clickEvent = action.clickedEvent;
                popupButtons.Add(newButton.gameObject);
            }

            // Links each button to its neighbours. The first has no up link and the last has no
            // down link, so navigation does not wrap. With three buttons, the middle one links up
            // to index 0 and down to index 2.
            for (int i = 0; i < popupButtons.Count; i++)
            {
                Button b = popupButtons[i].GetComponent<Button>();
                Navigation nav = b.navigation;

                if (i > 0)
                {
                    nav.selectOnUp = popupButtons[i - 1].GetComponent<Selectable>();
                }

                if (i < popupButtons.Count - 1)
                {
                    nav.selectOnDown = popupButtons[i + 1].GetComponent<Selectable>();
                }

                b.navigation = nav;
            }

            selectedUI = selected.gameObject;

            // Moves keyboard or gamepad focus onto the first menu button.
            GameObject.FindObjectOfType<UnityEngine.EventSystems.EventSystem>().SetSelectedGameObject(popupButtons[0]);

            Vector2 newPanelSizeDelta = popupPanel.sizeDelta;
            // The height grows with the button count. For example, 3 buttons of height 40 plus 10
            // padding gives a panel height of 130.
            newPanelSizeDelta.y = (popupButtons.Count * popupButtonPrefab.GetComponent<RectTransform>().sizeDelta.y) + panelPadding;
            popupPanel.sizeDelta = newPanelSizeDelta;
        }

        /// <summary>
        /// Gives the UI selection back to the slot that opened the menu.
        /// </summary>
        public void ReturnControl()
        {
            GameObject.FindObjectOfType<UnityEngine.EventSystems.EventSystem>().SetSelectedGameObject(selectedUI);
        }

        /// <summary>
        /// Attaches the selected bait to the equipped rod's data and expects an item to be
        /// equipped. If the rod already holds the same bait, the stacks are merged. Otherwise the
        /// new bait replaces the old one, which goes back to the inventory in the chosen stack's
        /// place.
        /// </summary>
        public void EquipBait()
        {
            InventoryItemDataFishingRod rodData = inventoryBrowser.inventory.equipped.itemData as InventoryItemDataFishingRod;
            InventoryItem carriedBait = null;

            // Check if the chosen bait is already added to the equipped rod, then simply transfer it back to the inventory
            if(rodData != null && rodData.attachedBait == selectedItem.id)
            {
                // Merge case: if the rod holds 5 of this bait and the chosen stack is 3, the rod
                // ends with 8 and the stack is removed.
                rodData.attachedBaitAmount += selectedItem.amount;
                inventoryBrowser.inventory.equipped.itemData = rodData;
                inventoryBrowser.inventory.RemoveItem(selectedItem);
                GameObject equippedRod = inventoryBrowser.avatar.carriedEquipment;
                // The live rod is updated only when the avatar's carried object has the same guid
                // as the equipped inventory item.
                if (equippedRod && equippedRod.GetComponent<ItemBase>().guid == inventoryBrowser.inventory.equipped.id)
                {
                    FishingRod liveRod = equippedRod.GetComponent<FishingRod>();
                    GameObject liveBait = contentManager.Search(rodData.attachedBait);
                    if (liveRod && liveBait)
                    {
                        liveRod.SetBait(liveBait.GetComponent<FishingBait>(), rodData.attachedBaitAmount);
                    }
                }
                // This branch closes the menu at once, without the end-of-frame wait or the index
                // reselect done by PostDestroyRefresh.
                ReturnControl();
                this.gameObject.SetActive(false);
                inventoryBrowser.OpenInventory();
                return;
            }
            
            // Save added bait if already exists
            if (rodData != null && rodData.attachedBait != "")
            {
                // Keeps the rod's previous bait and its amount, so it can be returned to the
                // inventory.
                carriedBait = new InventoryItem(rodData.attachedBait);
                carriedBait.amount = rodData.attachedBaitAmount;
            }

            if(rodData == null)
            {
                // A rod that has no item data yet gets a fresh data object.
                rodData = new InventoryItemDataFishingRod();
            }
            
            // Equip new bait
            rodData.attachedBaitAmount = selectedItem.amount;
            rodData.attachedBait = selectedItem.id;
            inventoryBrowser.inventory.equipped.itemData = rodData;
            
            if (carriedBait != null)
            {
                // ReplaceItem puts the old bait where the chosen stack was. With no previous bait,
                // the stack is simply removed.
                inventoryBrowser.inventory.ReplaceItem(selectedItem, carriedBait);
            }
            else
            {
                inventoryBrowser.inventory.RemoveItem(selectedItem);
            }

            GameObject equipped = inventoryBrowser.avatar.carriedEquipment;
            
            // Update state if currently equipped
            if (equipped && equipped.GetComponent<ItemBase>().guid == inventoryBrowser.inventory.equipped.id)
            {
                FishingRod fishingRodEquipped = equipped.GetComponent<FishingRod>();
                GameObject baitObject = contentManager.Search(rodData.attachedBait);
                if (fishingRodEquipped && baitObject)
                {
                    fishingRodEquipped.SetBait(baitObject.GetComponent<FishingBait>(), rodData.attachedBaitAmount);
                }
                else
                {
                    Debug.LogError("Equipping bait failed: Rod or Bait null");
                }
            }

            // Same close-and-refresh sequence as the other inventory-changing actions.
            StartCoroutine(this.PostDestroyRefresh());
        }

        /// <summary>
        /// Returns the selected rod's bait to the inventory as one item. The rod's data is cleared
        /// only if Add succeeds. Otherwise an "inventory_full" message is shown and the menu stays
        /// open.
        /// </summary>
        void RemoveBait()
        {
            InventoryItemDataFishingRod rodData = selectedItem.itemData as InventoryItemDataFishingRod;

            if (inventoryBrowser.inventory.Add(new InventoryItem(rodData.attachedBait, rodData.attachedBaitAmount)))
            {
                // Update bait state in rod
                rodData.attachedBait = "";
                rodData.attachedBaitAmount = 0;
                selectedItem.itemData = rodData;

                GameObject equipped = inventoryBrowser.avatar.carriedEquipment;
            
                // Update state if currently equipped
                if (equipped && selectedItem == inventoryBrowser.inventory.equipped)
                {
                    FishingRod fishingRodEquipped = equipped.GetComponent<FishingRod>();
                    fishingRodEquipped.RemoveBait();
                }

                StartCoroutine(this.PostDestroyRefresh());
            }
            else
            {
                inventoryBrowser.avatar.hud.ShowMessage(Loc.Translate("inventory_full"));
            }
        }

        public void DropItem(bool all = false)
        {
            // The all flag is passed straight to the browser.
            inventoryBrowser.DropItem(selectedItem, all);
            StartCoroutine(this.PostDestroyRefresh());
        }

        /// <summary>
        /// Without all, the stack goes down by one. With all, the whole entry is destroyed.
        /// </summary>
        public void DestroyItem(bool all = false)
        {
            if (!all)
            {
                inventoryBrowser.inventory.DecreaseItem(selectedItem, 1);
            }
            else
            {
                inventoryBrowser.inventory.DestroyItem(selectedItem);
            }

            StartCoroutine(this.PostDestroyRefresh());
        }

        /// <summary>
        /// Waits until the end of the frame so the current click or submit finishes first. It then
        /// gives focus back, hides the menu, reopens the inventory and selects the slot by its
        /// stored index rather than by object.
        /// </summary>
        IEnumerator PostDestroyRefresh()
        {
            yield return new WaitForEndOfFrame();
            this.ReturnControl();
            this.gameObject.SetActive(false);
            inventoryBrowser.OpenInventory();
            inventoryBrowser.uiObj.SelectIndex(this.selectedIndex);
        }

        public void EquipItem()
        {
            
        }

        /// <summary>
        /// After UnEquip, an item that is still equipped is taken to mean no room was free. An
        /// "inventory_full" message is shown and the menu closes without reopening the inventory.
        /// </summary>
        public void UnEquipItem()
        {
            inventoryBrowser.avatar.UnEquip(true);
            if (inventoryBrowser.inventory.equipped == null)
            {
                this.ReturnControl();
                this.gameObject.SetActive(false);
                inventoryBrowser.OpenInventory();
            }
            else
            {
                inventoryBrowser.avatar.hud.ShowMessage(Loc.Translate("inventory_full"));
                this.ReturnControl();
                this.gameObject.SetActive(false);
            }
        }

        public void EquipClothing()
        {
            
        }

        /// <summary>
        /// Forwards a submit to whatever is currently selected, so the selected object must carry a
        /// UI_ButtonPopupMenu.
        /// </summary>
        public void Selected()
        {
            GameObject.FindObjectOfType<UnityEngine.EventSystems.EventSystem>().currentSelectedGameObject.GetComponent<UI_ButtonPopupMenu>().Clicked();
        }
    }
}
